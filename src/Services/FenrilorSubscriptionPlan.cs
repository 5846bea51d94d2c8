/*
 * Positional records carry a plan's integer product list, optional discount value, and its
 * intervals, each having a unit, count and index.
 */
using System;
using System.Collections.Generic;

namespace Nop.Plugin.Misc.Fenrilor.Services;

public record FenrilorPlan(int Id, string Name, List<int> Products, string DiscountType, decimal? DiscountValue, List<FenrilorInterval> Intervals);
public record FenrilorInterval(string Unit, int Count,string Index);
