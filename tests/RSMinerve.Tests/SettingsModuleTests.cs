/*
 * Tests the settings module's unit systems and its reset-day list. UnitSystems enumerates (name,
 * preferred units) pairs. The tests check the two names, each system's flow unit, that every unit
 * is allowed for its category, and that both systems list the same categories as
 * Settings.GetSIUnits. DaysOfMonth is checked against the static Settings.MonthReset, which each
 * case restores afterwards.
 */
using System.Linq;
using RSMinerve.Base;
using RSMinerve.Modules.Settings.Models;
using RSMinerve.Modules.Settings.ViewModels;
using Xunit;

namespace RSMinerve.Tests
{
    public class SettingsModuleTests
    {
        [Fact]
        public void UnitSystemsOfferSIAndUSCustomaryWithUnitsOfTheirCategory()
        {
            var systems = new UnitSystems();

            Assert.Equal(new[] { "SI - International System", "US Customary" }, systems.Select(s => s.Item1));
            Assert.Equal(UnitEnum.CubicMetersPerSecond, systems.SIUnits.Item2.Single(pu => pu.Category == CategoryEnum.Flow).Unit);
            Assert.Equal(UnitEnum.CubicFootPerSecond, systems.USCustomaryUnits.Item2.Single(pu => pu.Category == CategoryEnum.Flow).Unit);
            foreach (var pu in systems.SelectMany(s => s.Item2))
                Assert.Contains(pu.Unit, CategoryUnits.Units(pu.Category));
        }

        [Fact]
        public void BothUnitSystemsCoverTheCategoriesOfThePreferredUnits()
        {
            // The grid rows start from the SI map, so applying either system reaches every row.
            var systems = new UnitSystems();
            // The categories are sorted by name with ordinal comparison because Assert.Equal
            // compares sequences, so each system must list its categories in exactly this order.
            var categories = RS.Settings.GetSIUnits().Keys.OrderBy(c => c.ToString(), System.StringComparer.Ordinal).ToList();

            Assert.Equal(categories, systems.SIUnits.Item2.Select(pu => pu.Category));
            Assert.Equal(categories, systems.USCustomaryUnits.Item2.Select(pu => pu.Category));
        }

        /// <summary>
        /// Month 0 gives 31 days, like January, and February gives 28 days with no year involved.
        /// </summary>
        [Theory]
        [InlineData(1, 31)]
        [InlineData(2, 28)]
        [InlineData(4, 30)]
        [InlineData(0, 31)]
        public void ResetDaysFollowTheResetMonth(int month, int days)
        {
            // MonthReset is static and shared with other tests, so it is saved here and put back
            // in finally even when the assertion fails.
            int saved = RS.Settings.MonthReset;
            try
            {
                RS.Settings.MonthReset = month;
                Assert.Equal(Enumerable.Range(1, days), SettingsViewModel.DaysOfMonth());
            }
            finally
            {
                RS.Settings.MonthReset = saved;
            }
        }
    }
}
