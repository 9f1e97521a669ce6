/*
 * Chooses and builds the RequestProcessor for a request from the service and request types read by
 * RequestProcessorFactoryRequestParameters. The class name is formed by convention and loaded by
 * reflection. An unknown combination raises a StreamerException that carries the service type.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Threading.Tasks;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    public static class RequestProcessorFactory
	{
		public async static Task<RequestProcessor> CreateRequestProcessor(HttpContext context)
		{
		    RequestProcessorFactoryRequestParameters info = await RequestProcessorFactoryRequestParameters.CreateInstance(context);

			string causeParameter = string.Empty;
			string cause = "InvalidParameterValue";

			if (info.ServiceType == ServiceType.Unsupported)
				causeParameter = "service";

			if (info.RequestType == RequestType.Unsupported)
				causeParameter = "request";

			// Example: service WMS and request GetMap resolve to the GetMapRequestProcessor class
			// in the WMS namespace. A name without an assembly is looked up in the calling
			// assembly and core library only.
			string typeName = string.Format("LanriDor.Web.Internal.StreamerProvider.RequestProcessing.{0}.{1}RequestProcessor", info.ServiceType, info.RequestType);
			Type type = Type.GetType(typeName);

			if (type == null)
			{
				StreamerException e = new StreamerException(
					Localization.L._("Streaming_RequestNotSupported"),
					cause,
					causeParameter);
                e.ServiceType = info.ServiceType;
                throw e;
			}

			// The target type must have a public constructor taking (HttpContext, Version,
			// string), or this call throws.
			RequestProcessor result = (RequestProcessor)Activator.CreateInstance(type, context, info.Version, info.PostBodyString);
		    result.ServiceType = info.ServiceType;
            result.RequestType= info.RequestType;
			return result;
		}
	}
}
