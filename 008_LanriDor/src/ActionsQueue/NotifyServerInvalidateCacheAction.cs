/*
 * Posts Payload to streamer.ashx under the server URL, using the process's default credentials.
 * The URL is also the queue key, so while one notification to a server is waiting, another for
 * that server is dropped whatever its payload.
 */
using System;
using System.Globalization;
using System.Net;
using IxvaTo.Common.Localization;

namespace LanriDor.ActionsQueue
{
	public class NotifyServerInvalidateCacheAction : AbstractAction
	{
		public string Payload
		{
			get;
			set;
		}

		public NotifyServerInvalidateCacheAction(string serverUrl, string payload)
			: base(serverUrl, 0)
		{
			Payload = payload;
		}
		protected override void ExecuteCore()
		{
			try
			{
				var webClient = new WebClient();
				webClient.Credentials = CredentialCache.DefaultCredentials;
				webClient.UploadString(this.Id + "/streamer.ashx", Payload);
			}
			catch (Exception ex)
			{
				// Errors are logged here and not rethrown, so the queue sees a success and
				// HandleError is never called.
				Logger.Admin(string.Format(CultureInfo.CurrentCulture, Localization.L._("Actions_NotifyServerInvalidateCacheError"), this.Id), ex);
			}
		}
	}
}
