/*
 * Declares the tracing contract: a context opened with a chosen tracer type and later closed,
 * named properties read and written, and info, warning and error messages logged.
 */
namespace SelraNix.ML.TicketManager.Debug
{
	internal enum MRESULT
	{
		MCX_OK		= 0			,
		MCX_FAIL	= 1			
	}

	internal enum TRACERTYPE
	{
		TRACER_DBGVIEW	= 0,
		TRACER_GFITRACE	= 1
	}

	internal interface IMcx
	{
		MRESULT initContext(TRACERTYPE tracerType);
		MRESULT uninitContext();
		void getProp(string propID, out object objProp);
		void setProp(string propID, object objProp);
		void logDebugInfo(string info);
		void logDebugWarning(string warning);
		void logDebugError(string error);
	}
}
