/*
 * Keeps a per-instance table of named properties and writes debug messages to
 * System.Diagnostics.Trace under a category fixed at construction. McxImpl is the working class:
 * initContext finds the directory of the executing assembly and stores it under
 * McxSchema.MCXPROP_MODULEDIR. Callers can then read it back with getProp. McxSchema supplies the
 * string keys and separator and registry constants shared with the rest of the program.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Win32;



namespace SelraNix.ML.TicketManager.Debug
{
    class McxImpl : IMcx
    {
        #region construction

        /// <summary>
        /// The category given here labels every trace line this instance writes.
        /// </summary>
        public McxImpl(string category)
        {
            m_category = category;
            m_props = new Hashtable();
        }
        #endregion
     


        #region IMcx Members

        /// <summary>
        /// Calling this twice on one instance throws, because setProp refuses a key that is already
        /// present.
        /// </summary>
        public MRESULT initContext(TRACERTYPE tracerType)
        {
            string szFullFileName = Assembly.GetExecutingAssembly().Location;
           string szDir = Path.GetDirectoryName(szFullFileName);

            setProp(McxSchema.MCXPROP_MODULEDIR, szDir);

            return MRESULT.MCX_OK;
        }

        public MRESULT uninitContext()
        {
            return MRESULT.MCX_OK;
        }

        public void getProp(string propID, out object objProp)
        {
            // A missing key and a key stored with a null value both come back as null, so callers
            // cannot tell them apart.
            if (m_props.Contains(propID))
            {
                objProp = m_props[propID];
            }
            else
            {
                objProp = null;
            }
        }

        public void setProp(string propID, object objProp)
        {
            // Hashtable.Add throws on a duplicate or null key, so each property can be set only
            // once per instance.
            m_props.Add(propID, objProp);
        }

        public void logDebugInfo(string info)
        {
            // Trace.WriteLine with a category sends "category: message" to every registered trace
            // listener; warnings use this same format.
            System.Diagnostics.Trace.WriteLine(info, m_category);
        }

        public void logDebugWarning(string warning)
        {
            System.Diagnostics.Trace.WriteLine(warning, m_category);
        }

        public void logDebugError(string error)
        {
            // The "error:" prefix is the only thing that sets errors apart from info and warning
            // lines in the output.
            System.Diagnostics.Trace.WriteLine("error:" + error, m_category);
        }

        #endregion

        #region private fields

        private IDictionary m_props;
        private string m_category;

        #endregion
    }

    class McxSchema
    {
        #region constants

        public const string MCXCONST_DOUBLESEP = "=======================================================================================";
        public const string MCXCONST_SINGLESEP = "---------------------------------------------------------------------------------------";
        public const string MCXCONST_HASHSEP = "#######################################################################################";
        public const string MCXCONST_REGENTRYFILENAME = "registrykey.ini";

        public const string MCXCONST_DEBUGREGVALUE = "debug";
        public const string MCXCONST_DEBUGLOGDIRREGVALUE = "logdir";

        #endregion

        #region property name constants

        /// <summary>
        /// Keys are compared as exact strings, and some use "mcx_prop" while others use "mcxprop",
        /// so a lookup must use these constants rather than retyped text.
        /// </summary>
        public const string MCXPROP_PRODUCTDIR = "http://mcx_prop/product/directory";
        public const string MCXPROP_PRODUCTDATDIR = "http://mcx_prop/product/datadirectory";
        public const string MCXPROP_PRODUCTTEMPDIR = "http://mcx_prop/product/tempdirectory";

        public const string MCXPROP_PRODUCTDEBUGLOGDIR = "http://mcxprop/product/debugdirectory";

        public const string MCXPROP_BASEREGKEY = "http://mcxprop/product/baseregkey";
        public const string MCXPROP_CONFIGREGKEY = "http://mcxprop/product/configregkey";

        public const string MCXPROP_DEBUGMODE = "http://mcxprop/product/debug_mode";

        public const string MCXPROP_MODULETRACERNAME = "http://mcx_prop/module/tracername";
        public const string MCXPROP_MODULEDIR = "http://mcx_prop/module/directory";

        #endregion
    }
}
