using Microsoft.Extensions.Configuration;
using System;

namespace DW2WIN
{
    public class Builder : ConfigurationBuilder
    {
        /// <summary>
        /// <para>Name of the overlay used when neither <c>ASPNET_ENVIRONMENT</c> nor
        /// <c>ASPNETCORE_ENVIRONMENT</c> is set. The overlay
        /// <c>appsettings.{Name}.json</c> sits next to the base
        /// <c>appsettings.json</c> in the install dir and is loaded as an optional
        /// configuration file in addition to it.</para>
        /// </summary>
        private const string DefaultEnvironmentName = "Production";

        public IConfigurationRoot Config()
        {
            // Only null falls through, so an empty ASPNET_ENVIRONMENT still wins over
            // ASPNETCORE_ENVIRONMENT.
            string environment = Environment.GetEnvironmentVariable("ASPNET_ENVIRONMENT") ??
                                 Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ??
                                 DefaultEnvironmentName;

            // A fresh builder is used, so sources added to this instance are not included. The
            // overlay file overrides keys of the base file. A missing base file fails on Build;
            // the overlay may be absent.
            IConfigurationRoot? _config = new ConfigurationBuilder()
                .SetBasePath(Vars.Imagepath)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile("appsettings." + environment + ".json", optional: true, reloadOnChange: true)
                .Build();
            return _config;
        }
    }
}
