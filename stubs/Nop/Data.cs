// Stand-in for nopCommerce's data layer (Nop.Data): repositories over linq2db and one SQLite database,
// the async query calls the plugin uses, and the FluentMigrator helpers that make a table from an
// entity. Not nopCommerce's code.
using System.Linq.Expressions;
using FluentMigrator;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Extensions.Configuration;
using Nop.Core;

namespace Nop.Data
{
    /// <summary>One connection a scope to the store's SQLite file (setting ConnectionString).</summary>
    public class NopDataConnection : DataConnection
    {
        public NopDataConnection(IConfiguration configuration)
            : base(new DataOptions().UseSQLite(configuration["ConnectionString"], SQLiteProvider.Microsoft)) { }
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataConnection _db;

        public EntityRepository(NopDataConnection db) => _db = db;

        public IQueryable<TEntity> Table => _db.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id)
            => id is > 0 ? await Table.FirstOrDefaultAsync(e => e.Id == id) : null;

        public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
            => await (func ?? (q => q))(Table).ToListAsync();

        /// <summary>
        /// publishEvent is ignored here, so no entity-inserted event is published, unlike
        /// nopCommerce's repository, which publishes one when it is true. The new identity is
        /// written back to entity.Id.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
            => entity.Id = await _db.InsertWithInt32IdentityAsync(entity);

        public Task UpdateAsync(TEntity entity, bool publishEvent = true) => _db.UpdateAsync(entity);

        /// <summary>
        /// The row is always removed and publishEvent is ignored. nopCommerce's repository instead
        /// marks a soft-deletable entity such as Product as Deleted and updates it.
        /// </summary>
        public Task DeleteAsync(TEntity entity, bool publishEvent = true) => _db.DeleteAsync(entity);
    }

    /// <summary>The async LINQ calls the plugin makes on IRepository.Table.</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate)
            => LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate);

        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate)
            => LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => LinqToDB.Async.AsyncExtensions.ToListAsync(source);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType { NoMatter, Installation, Update }

    /// <summary>A migration whose version comes from its date.</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.Parse(dateTime, System.Globalization.CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>Makes the entity's table: Id the identity key, a column for each other public property.</summary>
        public static void CreateTableIfNotExists<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
        {
            var name = typeof(TEntity).Name;
            if (migration.Schema.Table(name).Exists())
                return;
            var table = migration.Create.Table(name).WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            foreach (var property in typeof(TEntity).GetProperties().Where(p => p.Name != nameof(BaseEntity.Id) && p.CanWrite))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var typed = type == typeof(string) ? column.AsString(int.MaxValue)
                    : type == typeof(decimal) ? column.AsDecimal(18, 4)
                    : type == typeof(bool) ? column.AsBoolean()
                    : type == typeof(DateTime) ? column.AsDateTime2()
                    : type == typeof(Guid) ? column.AsGuid()
                    : column.AsInt32();
                if (type == typeof(string) || type != property.PropertyType)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }

        public static void DeleteTableIfExists<TEntity>(this Migration migration) where TEntity : BaseEntity
        {
            if (migration.Schema.Table(typeof(TEntity).Name).Exists())
                migration.Delete.Table(typeof(TEntity).Name);
        }
    }
}
