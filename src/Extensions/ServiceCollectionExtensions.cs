using System.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VelbeDor.Calibration;
using VelbeDor.Services;
using VelbeDor.Setting;
using VelbeDor.Views.Controller;
using VelbeDor.Views.Setting;

namespace VelbeDor.Extensions
{
    /// <summary>
    /// Registers the program's windows and services, and holds the few flags they share.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Set by App from the --test start argument.
        /// </summary>
        public static bool IsTest;

        /// <summary>
        /// Whether the controller module switch (ControllerWindow page 1) is on.
        /// </summary>
        public static bool isControllerModule;

        /// <summary>
        /// Host of the update server, from the appSettings key "IP".
        /// </summary>
        public static string IP => ConfigurationManager.AppSettings["IP"] ?? "127.0.0.1";

        public static IServiceCollection AddMyViews(this IServiceCollection services)
        {
            services.AddSingleton<MainWindow>();
            services.AddSingleton<HandSettingWindow>();
            services.AddSingleton<ControllerWindow>();
            services.AddSingleton<ControllerCalibrationWindow>();
            services.AddSingleton<CalibrationWindow>();
            services.AddSingleton<SettingWindow>();
            services.AddSingleton<AboutUs>();
            services.AddSingleton<FirmwareUpdateWindow>();
            services.AddSingleton<Views.HandWindow.HandWindow>();
            services.AddSingleton<AppContainer>();
            return services;
        }

        public static IServiceCollection AddMyServices(this IServiceCollection services)
        {
            services.AddSingleton<DeviceManager>();
            services.AddSingleton<IDeviceManager>(provider => provider.GetRequiredService<DeviceManager>());
            services.AddSingleton<CalibrationManager>();
            return services;
        }
    }
}
