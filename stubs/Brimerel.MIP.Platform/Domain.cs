// Stand-in of the Brimerel MIP platform (host program): its editions, users, login, authorization and settings.
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Brimerel.MIP.Platform.Domain
{
    public enum ApplicationVersion
    {
        NoAuthorization,
        DDE
    }

    public interface IFacade
    {
    }

    public class GenericEvent<T> : EventArgs
    {
        public T Result { get; set; }
    }

    public class RetValBoolString
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    public class RetValSessionBoolString : RetValBoolString
    {
        public Session Session { get; set; }
    }

    public static class Helpers
    {
        /// <summary>
        /// The path itself where no file is there, else the same name with the first free number added.
        /// </summary>
        public static string GetNewFileName(string path)
        {
            var name = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            var newPath = path;
            for (var number = 1; File.Exists(newPath); number++)
            {
                newPath = $"{name}_{number}{Path.GetExtension(path)}";
            }
            return newPath;
        }

        /// <summary>
        /// The platform's data folder.
        /// </summary>
        internal static string DataFolder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimerel", "MIP");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public class User
    {
        public string Name { get; set; }

        public string Sid { get; set; }
    }

    public class UserLoginInfo
    {
        public string UserDomainName { get; set; }

        public string UserSid { get; set; }
    }

    public class PlatformIdentity : IIdentity
    {
        public PlatformIdentity(User user)
        {
            User = user;
        }

        public User User { get; }

        public string Name => User.Name;

        public string AuthenticationType => "Platform";

        public bool IsAuthenticated => true;
    }

    public class PlatformPrincipal : IPrincipal
    {
        public IIdentity Identity { get; set; }

        public bool IsInRole(string role) => false;
    }

    public interface IAuthorization
    {
        User GetCurrentUser();
    }

    [Export(typeof(IAuthorization))]
    public class Authorization : IAuthorization
    {
        public User GetCurrentUser() => (Thread.CurrentPrincipal?.Identity as PlatformIdentity)?.User;
    }

    public interface ILoginFacade : IFacade
    {
        Task<User> GetUser(UserLoginInfo loginInfo);
    }

    public class LoginFacade : ILoginFacade
    {
        public Task<User> GetUser(UserLoginInfo loginInfo) =>
            Task.FromResult(new User { Name = loginInfo.UserDomainName, Sid = loginInfo.UserSid });
    }

    public class ApplicationSettings
    {
        public string PhotometricDataNumberFormat { get; set; } = "0.0000";

        public string AlphaScreenDataNumberFormat { get; set; } = "0";

        public string FluorometricDataNumberFormat { get; set; } = "0.000";

        public string LuminescenceDataNumberFormat { get; set; } = "0.000";

        public string TrfDataNumberFormat { get; set; } = "0";

        public string CalculatedDataNumberFormat { get; set; } = "0.000";

        public string CalculatedDataNumberFormatType { get; set; } = "Decimals";

        public string LaboratoryAddress { get; set; } = string.Empty;

        public string LaboratoryEmail { get; set; } = string.Empty;

        public string LaboratoryName { get; set; } = string.Empty;

        public string LaboratoryPhoneNumber { get; set; } = string.Empty;
    }

    public class ReportExportUiData : ApplicationSettings
    {
        public string ApplicationName { get; set; }

        public string ApplicationVersion { get; set; }
    }

    public interface ISettingsFacade : IFacade
    {
        Task<ApplicationSettings> GetApplicationSettings();
    }

    public class SettingsFacade : ISettingsFacade
    {
        /// <summary>
        /// The settings of ApplicationSettings.json in the platform's data folder, else the defaults.
        /// </summary>
        public Task<ApplicationSettings> GetApplicationSettings()
        {
            var path = Path.Combine(Helpers.DataFolder(), "ApplicationSettings.json");
            var settings = File.Exists(path)
                ? JsonConvert.DeserializeObject<ApplicationSettings>(File.ReadAllText(path))
                : new ApplicationSettings();
            return Task.FromResult(settings);
        }
    }
}
