/*
 * Entity for one row of the login log: a timestamp, the project, service key and login name, the
 * client IP, a status and the login method stored as text. New builds a row stamped with the
 * current local time and its offset.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.Logs
{
    [Table(TableConsts.UacLogLogins)]
    public class LoginLog
    {
        [Key]
        public int Id { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string ProjectName { get; set; }
        public string ServiceKeyName { get; set; }
        public string LoginName { get; set; }

        public string Ip { get; set; }
        public LogLoginStatus Status { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Any argument left out is stored as "-" rather than null, and the call defaults to a
        /// successful login by the Jaltenia method. Id stays 0 so the database can assign it under
        /// the usual EF Core convention for int keys.
        /// </summary>
        public static LoginLog New(string project = "-", string serviceKey = "-", string login = "-", string ip = "-",
            LogLoginStatus status = LogLoginStatus.Success, string type = LoginMethods.Jaltenia)
        {
            return new LoginLog
            {
                Timestamp = DateTimeOffset.Now,
                ProjectName = project,
                LoginName = login,
                ServiceKeyName = serviceKey,
                Ip = ip,
                Status = status,
                Type = type
            };
        }

        public static class LoginMethods
        {
            public const string Jaltenia = "Jaltenia";
            public const string Anonymous = "Jaltenia Anonymous";
        }
    }

}
