// Stand-in for the PluralizationService of System.Data.Entity.Design, a .NET Framework assembly that
// .NET does not ship. It hands the work on to the NuGet package PluralizeService.Core.
using System.Globalization;

namespace System.Data.Entity.Design.PluralizationServices
{
    public class PluralizationService
    {
        public static PluralizationService CreateService(CultureInfo culture) => new PluralizationService();

        public string Pluralize(string word) => PluralizeService.Core.PluralizationProvider.Pluralize(word);
    }
}
