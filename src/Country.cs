using System;
using Global.Helpers;

namespace CyneRex.GeoIp
{
    /// <summary>
    /// Geo country
    /// </summary>
    public class Country : AutoPropertiesEqualLife
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="code">Country code</param>
        /// <param name="name">Country name</param>
        public Country(string code, string name)
        {
            // Only the code is required. A null name is accepted and stored as is.
            if (code == null) throw new ArgumentNullException(nameof(code));
            Code = code;
            Name = name;
        }

        /// <summary>
        /// Country code
        /// </summary>
        public string Code { get; }

        /// <summary>
        /// Country name
        /// </summary>
        public string Name { get; }
    }
}
