/*
 * Defines a whole-layer lock record and parses WFS LockFeature request parameters. A Lock starts
 * with a new GUID, the default expiry of 5, the All action and the locked layer names.
 * LockFeatureRequestParameters reads expiry and lockAction from the query string for GET, or from
 * the wfs:LockFeature element for POST. It rejects any lock finer than a whole layer and any
 * action other than All.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using IxvaTo.Common;
using System;
using System.Collections.Generic;
using System.Globalization;

// ReSharper disable once CheckNamespace
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
	[Serializable]
	public class Lock
	{
		public const int DEFAULT_EXPIRY = 5;

		public Lock()
		{
			Id = Guid.NewGuid();
			Expiry = DEFAULT_EXPIRY;
			LockAction = LockAction.All;
			Layers = new List<string>();
		}

		public Lock(List<Layer> layers)
			: this()
		{
			
			Layers = layers.ConvertAll(l => l.Name);
		}

		public Guid Id { get; set; }
		public int Expiry { get; set; }
		public LockAction LockAction { get; set; }
		public List<String> Layers { get; set; }
		
	}

	public class LockFeatureRequestParameters : WFSRequestParameters
	{
		private const string EXPIRY = "expiry";
		private const string LOCK_ACTION = "lockAction";
		private const string LOCK_FEATURE = "wfs:LockFeature";

		public int Expiry { get; private set; }
		public LockAction LockAction { get; private set; }

		protected override string XPathQuery => "//wfs:Lock";

		public LockFeatureRequestParameters(HttpContext context, string postBodyString)
			:base(context, postBodyString)
		{
			if (IsGetRequest)
			{
				Expiry = ValueOrDefaultFromQueryString(EXPIRY, Lock.DEFAULT_EXPIRY, s => Int32.Parse(s, CultureInfo.InvariantCulture));
				LockAction = ValueOrDefaultFromQueryString(LOCK_ACTION, LockAction.All, s => s.EnumParse<LockAction>());
				// BBOX, FEATUREID or FILTER would select individual features, so any of them being
				// present is refused.
				if (!String.IsNullOrEmpty((string)context.Request.Query["BBOX"]) ||
				    !String.IsNullOrEmpty((string)context.Request.Query["FEATUREID"]) ||
				    !String.IsNullOrEmpty((string)context.Request.Query["FILTER"]))
				{
					throw new NotSupportedException("The only supported lock granularity is per full layer");
				}
			}
			else 
			{	
				Expiry = ValueOrDefaultFromPostBody(LOCK_FEATURE, EXPIRY, Lock.DEFAULT_EXPIRY, s => Int32.Parse(s, CultureInfo.InvariantCulture));
				LockAction = ValueOrDefaultFromPostBody(LOCK_FEATURE, LOCK_ACTION, LockAction.All, s => s.EnumParse<LockAction>());
				// A wfs:Lock element with child nodes, such as a filter, is refused; an empty one
				// locks the full layer.
				ValueOrDefaultFromPostBody("wfs:LockFeature/wfs:Lock", node =>
				{
					if (node.ChildNodes.Count > 0) throw new NotSupportedException("The only supported lock granularity is per full layer");
					return;
				});
			}
			// This check runs after both the GET and POST paths, so any parsed action other than
			// All fails.
			if (LockAction != LockAction.All) throw new NotSupportedException($"Lock action {LockAction} is not supported");
		}
	}
}
