// Stand-in for the PluralizationService of System.Data.Entity.Design, a .NET Framework assembly that
// .NET does not ship. Like it, it supports English alone. It hands the work on to the NuGet package
// PluralizeService.Core.
using System.Globalization;

namespace System.Data.Entity.Design.PluralizationServices
{
    public class PluralizationService
    {
        public static PluralizationService CreateService(CultureInfo culture) => culture.TwoLetterISOLanguageName == "en"
            ? new PluralizationService()
            : throw new NotImplementedException($"Culture '{culture.Name}' is not supported: only English is.");

        public string Pluralize(string word) => PluralizeService.Core.PluralizationProvider.Pluralize(word);
    }
}
