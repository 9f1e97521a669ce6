/*
 * Runs an endless background scan that, at most once per UTC day, posts info messages for active
 * users, groups and sites whose expiry date is exactly 1, 7 or 30 days away. Each pass waits a
 * random few seconds and reads a global date setting. It skips the pass if that date is today or
 * later, otherwise stamps the current time before walking users, then groups, then sites. Errors
 * are logged, and every pass ends with a one-minute pause. FieldDetails is a separate holder of a
 * key, display name, value and optional parser function.
 */
using Catalog.API;
using LanriDor;
using IxvaTo.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using static IxvaTo.Common.Localization.Localization;

namespace Catalog.Model
{
    /// <summary>
    /// The catalog api.
    /// </summary>
    public partial class CatalogAPI
    {
        #region scanner

        /// <summary>
        /// The start expire users scanner.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task StartExpireUsersScanner()
        {
            // The method never returns normally, so callers should start it as a background task
            // rather than await its completion.
            while (true)
            {
                try
                {
                    // Random.Next(10) yields 0 to 9, so the delay is 1 to 10 seconds; for example,
                    // a draw of 4 waits 5000 ms.
                    await Task.Delay((new Random().Next(10) + 1) * 1000);

                    // Scan execution limit 1 per day
                    var settings = await ApiSettings.GetSiteSettingsAsync(null, "LastNotificataionScanner", true);
                    var setting = settings.FirstOrDefault();
                    // The stored value is cast to DateTime and only its date part is compared. A
                    // pass skipped by continue still runs the finally block, so the next check
                    // comes a minute or more later.
                    if (setting != null && setting.Value != null && DateTime.UtcNow.Date <= ((DateTime)setting.Value).Date)
                    {
                        continue;
                    }

                    // The date is written before any scanning. A failure partway through a scan
                    // therefore still counts as that day's run, and the remaining notices are not
                    // retried until the next UTC day.
                    if (setting == null)
                    {
                        setting = new Settings
                        {
                            IsGlobalSetting = true,
                            Key = "LastNotificataionScanner",
                            Site = null,
                            ValueType = typeof(DateTime).FullName,
                            Value = DateTime.UtcNow,
                        };
                        await _CatalogDB.AddItemsAsync([setting]);
                    }
                    else
                    {
                        setting.Value = DateTime.UtcNow;
                        await _CatalogDB.UpdateItemsAsync([setting]);
                    }
                    var users = await ApiUser.GetAllUsersAsync();
                    foreach (var user in users)
                    {
                        // A user is notified only if the user, its group and its site are all
                        // active.
                        if (user == null || !user.IsActive || !user._Group.IsActive || !user.Site.IsActive)
                        {
                            continue;
                        }

                        var localizedMessage = "";
                        // Whole UTC dates are subtracted, so the time of day is ignored. An expiry
                        // at 23:00 seven calendar days ahead, checked at 01:00 today, gives 7.
                        // Past expiries give negative values and fall to continue.
                        var days = (user.ExpireDate.Date - DateTime.UtcNow.Date).TotalDays;
                        if (days == 1)
                        {
                            localizedMessage = string.Format(L._("Notifications_UserExpiresTomorrow"), user.Username);
                        }
                        else if (days == 7 || days == 30)
                        {
                            // The day count is a double but holds a whole number here, so it
                            // formats as 7 or 30.
                            localizedMessage = string.Format(L._("Notifications_UserExpiresInDays"), user.Username, days);
                        }
                        else
                        {
                            continue;
                        }

                        // The same text is passed for both message arguments and is tied to the
                        // user's site and the user.
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, localizedMessage, localizedMessage, OperationTypeEnum.System, OperationEnum.UserExpiration, user.Site, user);
                    }

                    // Groups need only their own flag and their site's flag to be active. Their
                    // messages carry no user.
                    var groups = await ApiGroup.GetAllGroupsAsync();
                    foreach (var group in groups)
                    {
                        if (group == null || !group.IsActive || !group.Site.IsActive)
                        {
                            continue;
                        }

                        var localizedMessage = "";
                        var days = (group.ExpireDate.Date - DateTime.UtcNow.Date).TotalDays;
                        if (days == 1)
                        {
                            localizedMessage = string.Format(L._("Notifications_GroupExpiresTomorrow"), group.Name);
                        }
                        else if (days == 7 || days == 30)
                        {
                            localizedMessage = string.Format(L._("Notifications_GroupExpiresInDays"), group.Name, days);
                        }
                        else
                        {
                            continue;
                        }

                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, localizedMessage, localizedMessage, OperationTypeEnum.System, OperationEnum.GroupExpiration, group.Site, null);
                    }

                    var sites = await ApiSite.GetAllSitesAsync();
                    foreach (var site in sites)
                    {
                        // Sites are checked only for their own IsActive flag.
                        if (site == null || !site.IsActive)
                        {
                            continue;
                        }

                        var localizedMessage = "";
                        var days = (site.ExpireDate.Date - DateTime.UtcNow.Date).TotalDays;
                        if (days == 1)
                        {
                            localizedMessage = string.Format(L._("Notifications_SiteExpiresTomorrow"), site.Name);
                        }
                        else if (days == 7 || days == 30)
                        {
                            localizedMessage = string.Format(L._("Notifications_SiteExpiresInDays"), site.Name, days);
                        }
                        else
                        {
                            continue;
                        }

                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, localizedMessage, localizedMessage, OperationTypeEnum.System, OperationEnum.SiteExpiration, site, null);
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the current pass, so items after the failing one get no
                    // notice that day.
                    Logger.Error(L._("Notifications_Exception"), ex);
                }
                finally
                {
                    await Task.Delay(1000 * 60);
                }
            }
        }

        #endregion
    }

    #region Additional KeyGeneratorMethods

    /// <summary>
    /// Pairs a field key and display name with a string value and an optional function that turns
    /// an object into a string.
    /// </summary>
    public class FieldDetails
    {
        public string Key { get; set; }

        public string DisplayName { get; set; }

        public string Value { get; set; }

        public Func<object, string> ValueParserFunction { get; set; }

        /// <summary>
        /// The parser function defaults to null, and all four arguments are stored as given.
        /// </summary>
        public FieldDetails(string key, string displayName, string value, Func<object, string> valueParserFunction = null)
        {
            Key = key;
            DisplayName = displayName;
            Value = value;
            ValueParserFunction = valueParserFunction;
        }
    }
    #endregion
}
