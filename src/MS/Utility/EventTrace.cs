/*
 * Gates event tracing through one shared TraceProvider that the static constructor creates. Code
 * calls IsEnabled with a flag category and a severity level before emitting an event. The Guid
 * fields identify event groups. The integer constants give each event an id by adding a small step
 * to its group's offset, with the groups laid out in hundreds.
 */
using System;
using MS.Internal.Interop;
using System.Security;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Microsoft.Win32.Diagnostics;

namespace MS.Utility
{
    public class EventTrace
    {
        /// <summary>
        /// Bit categories that IsEnabled tests against the provider's enabled flags. Values can be
        /// combined, and all sets every bit except the sign bit.
        /// </summary>
        [Flags]
        public enum Flags
        {
            debugging = 0x1,
            performance = 0x2,
            stress = 0x4,
            security = 0x8,
            uiautomation = 0x10,
            response = 0x20,
            trace = 0x40,
            all = 0x7FFFFFFF,
        };

        /// <summary>
        /// Lower numbers are more severe; a level passes when it is at or below the provider's
        /// level.
        /// </summary>
        public enum Level {
            fatal = 1, //(from UMD)
            error = 0x2,
            warning = 0x3,
            normal = 0x4,
            verbose = 0x5
        };

        /// <summary>
        /// Event types passed to TraceProvider.TraceEvent with a group's Guid.
        /// </summary>
        public enum Event : byte
        {
            Reserved0 = 0,
            Reserved1 = 1,
            Reserved2 = 2,
        };


        /// <summary>
        /// True only if the provider exists and is enabled, the flag shares at least one bit with
        /// the provider's flags, and the level is within range. With a provider at level 3 and
        /// flags 0x2, (performance, error) is enabled. (performance, normal) is not, because 4
        /// exceeds 3, and (debugging, error) is not, because 0x1 &amp; 0x2 is zero.
        /// </summary>
        public static bool IsEnabled(Flags flag, Level level)
        {
            //compare (UMD)
            if (EventProvider != null && EventProvider.IsEnabled && (Convert.ToBoolean((uint)flag & EventProvider.Flags)) && ((uint)level <= EventProvider.Level))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Public readonly statics, so each Guid is parsed once during type initialization and
        /// cannot be reassigned.
        /// </summary>
        public static readonly Guid INFOGUID  = new Guid("{0982540a-1035-45ba-b1a3-a80e16959c28}");
        public static readonly Guid LAYOUTGUID  = new Guid("{528feb51-5dd2-4265-96a6-ab0242f3eb39}");
        public static readonly Guid MEDIAVISUALOPGUID  = new Guid("{d8b03c57-3c36-45ea-901b-b2d0e39880fc}");
        public static readonly Guid MEDIACREATEVISUALGUID  = new Guid("{e9d96137-bdfd-4fc7-b876-73ba511eec26}");
        public static readonly Guid HWNDMESSAGEGUID  = new Guid("{d416fdc7-0166-4390-8006-63cece0c0b85}");
        public static readonly Guid CONTEXTDISPATCHGUID  = new Guid("{bd08cc73-2226-44f7-915b-99066773658f}");
        public static readonly Guid CONTEXTQUEUEGUID  = new Guid("{1841114c-fdca-433c-9403-64796a912453}");
        public static readonly Guid RESPONSEGUID  = new Guid("{29b68edc-e460-4bd5-85b0-a2b19c2fc383}");
        public static readonly Guid RESPONSEINPUTGUID  = new Guid("{c88b2d85-d976-444c-b1be-bd129d62fbe6}");
        public static readonly Guid EDOCSGUID  = new Guid("{d5cc5d9b-0db9-4147-ab7b-5c4d969441f9}");
        public static readonly Guid PARSEGUID  = new Guid("{940A13FA-9F1F-4d22-888F-CDFFE08A010F}");
        public static readonly Guid TIMELINEGUID  = new Guid("{8a59e16d-853a-4e75-9cc3-bc713b9e720e}");

        /// <summary>
        /// Declared with a null initializer and assigned in the static constructor. IsEnabled still
        /// tests it for null before use.
        /// </summary>
        [CLSCompliant(false)]
        static public readonly TraceProvider EventProvider = null;

        /// <summary>
        /// Runs once, before the first use of any static member, and creates the single provider
        /// that every IsEnabled call consults.
        /// </summary>
        static EventTrace()
        {
            EventProvider = new TraceProvider("WindowsClientProvider", new Guid("{a42c77db-874f-422e-9b44-6d89fe2bd3e5}"));
        }

        /* EventId 01-99 */
        private const int INFOIDOFFSET =  100;
        /// <summary>
        /// Info ids are offset 100 plus a step, so LOADHWNDDISPATCHER is 101 and RENEWABLECACHEFULL
        /// is 114.
        /// </summary>
        public const int LOADHWNDDISPATCHER = INFOIDOFFSET + 1;
        public const int UICONTEXTIDLE = INFOIDOFFSET + 2;
        //Track the relationship between the key down handler and the queue
        public const int INPUTKEYQUEUE = INFOIDOFFSET + 3;
        //Font Cache Trace
        //ETW channel: General
        //Event ID: 104
        //Output: Log entry type = 1/information
        //      Log string = "uri: font file uri"
        public const int FONTCACHELIMIT = INFOIDOFFSET + 4;
        //Glyph Cache Miss Trace
        //ETW channel: Performance
        //Event ID: 105
        //Output: Log entry type = 1/information
        //      Log string = "glyphTypeFace: font type face uri"
        public const int GLYPHCACHEMISS = INFOIDOFFSET + 5;
        public const int GLYPHRUNINFO = INFOIDOFFSET + 6;
        public const int CONNECTEDDATA = INFOIDOFFSET + 7;
        //Composite Font Circular Referencing Trace
        //ETW channel: General
        //Event ID: 108
        //Output: Log entry type = 1/information
        // Log string = "Font name: the offending font family name"
        public const int COMPOSITEFONTCIRCULARREFERENCING = INFOIDOFFSET + 8;
        //Composite Font Nesting Overflow Trace
        //ETW channel: General
        //Event ID: 109
        //Output: Log entry type = 3/warning
        //        Log string = "Composite font nesting overflow: font name"
        public const int COMPOSITEFONTNESTINGOVERFLOW = INFOIDOFFSET + 9;
        //Composite Font Name Overflow Trace
        //ETW channel: General
        //Event ID: 110
        //Output: Log entry type = 1/information
        //        Log string = "Font name"
        public const int COMPOSITEFONTNAMEOVERFLOW = INFOIDOFFSET + 10;
        public const int GENERICSTRING = INFOIDOFFSET + 11;
        public const int UIAUTOMATIONINFO = INFOIDOFFSET + 12;
        // Event ID: 113
        // Output: Log entry type = Information
        //      Log string = "PresentationHost: Request for content '" + uri.ToString() + "' status '" + request.RequestStatus.ToString() + "' CacheKey '" + request.GetCacheUniqueKey() + "' Try Cache '" + request.TryCacheWithPackURI().ToString() + "' " + "'" + inSync.ToString() + "' '" + asyncMode.ToString() + "' '" + defaultStream.ToString() + "'");
        public const int REQUESTCONTENT = INFOIDOFFSET + 13;
        // Event ID: 114
        // Output: Log entry type = Warning
        //       Log string = "RenewableCache: Cache full. Cache at flagged size: " + newSize.ToString() + " instead of: " + lastVol.ToString() + ".  Any previously flagged entries are lost."
        public const int RENEWABLECACHEFULL = INFOIDOFFSET + 14;

        /* EventId 200-299 */
        private const int LAYOUTIDOFFSET =  200;
        /// <summary>
        /// Layout ids run from 201 through 204.
        /// </summary>
        public const int LAYOUTPASS = LAYOUTIDOFFSET + 1;
        public const int LAYOUTLOOP =LAYOUTIDOFFSET + 2;
        public const int MEASURE = LAYOUTIDOFFSET + 3;
        public const int ARRANGE = LAYOUTIDOFFSET + 4;

        /* EventId 300-399 */
        private const int MEDIAVISUALOPIDOFFSET = 300;
        /// <summary>
        /// Media visual-operation ids run from 301 through 307.
        /// </summary>
        public const int MEDIAINCREMENTALRENDER = MEDIAVISUALOPIDOFFSET + 1;
        public const int MEDIAFULLRENDER = MEDIAVISUALOPIDOFFSET + 2;
        public const int MEDIAPRECOMPUTE = MEDIAVISUALOPIDOFFSET + 3;
        // Invalidate Visuals
        public const int MEDIAVALIDATEVISUALS = MEDIAVISUALOPIDOFFSET + 4;
        // Composition
        public const int MEDIARENDER = MEDIAVISUALOPIDOFFSET + 5;
        public const int MEDIACOMPOSE = MEDIAVISUALOPIDOFFSET + 6;
        public const int MEDIACOMPILE= MEDIAVISUALOPIDOFFSET + 7;

        /* EventId 400-499 */
        private const int MEDIACREATEVISUALIDOFFSET = 400;
        /// <summary>
        /// The only id in this block, 401.
        /// </summary>
        public const int MEDIACREATEVISUALMANAGER= MEDIACREATEVISUALIDOFFSET + 1;

        /* EventId 500-599 */
        private const int HWNDMESSAGEIDOFFSET =  500;
        /// <summary>
        /// Starts at step 2, so the id is 502; this block declares nothing at 501.
        /// </summary>
        public const int HWNDINPUTMESSAGE =  HWNDMESSAGEIDOFFSET + 2;

        /* EventId 600-699 */
        private const int CONTEXTDISPATCHIDOFFSET =  600;
        /// <summary>
        /// Likewise 602, with nothing declared at 601.
        /// </summary>
        public const int UICONTEXTDISPATCH =  CONTEXTDISPATCHIDOFFSET + 2;

        /* EventId 700-799 */
        private const int CONTEXTQUEUEIDOFFSET =  700;
        /// <summary>
        /// Context queue ids run from 701 to 703.
        /// </summary>
        public const int UICONTEXTPOST =  CONTEXTQUEUEIDOFFSET + 1;
        public const int UICONTEXTPABORT = CONTEXTQUEUEIDOFFSET + 2;
        public const int UICONTEXTPROMOTE = CONTEXTQUEUEIDOFFSET + 3;

        /* EventId 800-899 */
        private const int RESPONSEIDOFFSET =  800;
        /// <summary>
        /// This id is 802. The 900 block below declares its offset but no ids.
        /// </summary>
        public const int RENDERRESPONSE =RESPONSEIDOFFSET + 2;

        /* EventId 900-999 */
        private const int RESPONSEINPUTIDOFFSET =  900;

        /* EventId 1200-1299 */
        private const int EDOCSIDOFFSET =  1200;
        /// <summary>
        /// Document ids run from 1201 to 1204.
        /// </summary>
        public const int PAGINATION =  EDOCSIDOFFSET + 1;
        public const int PROGRESS =  EDOCSIDOFFSET + 2;
        public const int PAGETURN =  EDOCSIDOFFSET + 3;
        public const int PAGEJUMP =  EDOCSIDOFFSET + 4;

        /* EventId 1300-1399 */
        private const int PARSEOFFSET = 1300;
        /// <summary>
        /// Parse ids run from 1301 to 1306, with the INITIALIZED variants taking 1304 to 1306.
        /// </summary>
        public const int PARSEBAML = PARSEOFFSET + 1;
        public const int PARSEXAML = PARSEOFFSET + 2;
        public const int PARSEXML = PARSEOFFSET + 3;
        public const int PARSEBAMLINITIALIZED = PARSEOFFSET + 4;
        public const int PARSEXAMLINITIALIZED = PARSEOFFSET + 5;
        public const int PARSEXMLINITIALIZED = PARSEOFFSET + 6;

        /* EventId 1400-1499 */
        private const int TIMELINEOFFSET = 1400;
        /// <summary>
        /// Timeline ids are 1401 and 1402.
        /// </summary>
        public const int TIMELINEBEGUN = TIMELINEOFFSET + 1;
        public const int TIMELINEENDED = TIMELINEOFFSET + 2;
    }
}
