/*
 * Holds one SLMC entry as public mutable fields with identifiers, handle, format, datum and
 * last-use time.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using LanriDor.Web.Internal.B3DMProvider;

namespace LanriDor.Web.Internal.SLMCProvider
{
    public class SLMCItem
    {
        public long catalogId;
        public string catalogIDDescription;
        /// <summary>
        /// nint is native-sized, so its width follows the process's pointer size.
        /// </summary>
        public nint hSLMCStruct;
        public SLMC.SLFormat SourceFormat;
        public DateTime LastTimeUsed;
        public VDatumEnum VDatum;
    }
}
