using System.Collections.Generic;
using System.Globalization;

namespace Calrivel.Models
{
    /// <summary>
    /// A country of the location list with its servers.
    /// </summary>
    public class Country
    {
        public string Name { get; set; }
        public string CountryCode { get; set; }
        public List<Server> Servers { get; set; }
        public string Flag => getIcon(CountryCode);

        public Country Clone()
        {
            return (Country)MemberwiseClone();
        }

        /// <summary>
        /// The country's name in the current language, or the code itself when it names no region.
        /// </summary>
        public static string CodeToName(string countryCode)
        {
            try
            {
                return new RegionInfo(countryCode).DisplayName;
            }
            catch
            {
                return countryCode.ToUpper();
            }
        }

        public static string getIcon(string countryCode)
        {
            return "../Images/Flags/" + countryCode.ToLower() + ".png";
        }
    }
}
