namespace SelraNix.ML.MEDashBoardPlugin
{
	using System.Resources;
	using System.Globalization;
	using System.ComponentModel;
	using System.Diagnostics;
        using System.CodeDom.Compiler;

	
	/// <summary>
	///   A strongly-typed resource class, for looking up localized strings, etc.
	/// </summary>
        [GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0"), DebuggerNonUserCodeAttribute()]
	internal class MEDashBoardPlugin {
		
		private static ResourceManager resourceMan;
		
		private static CultureInfo resourceCulture;
		
		internal MEDashBoardPlugin() {
		}
		
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					ResourceManager temp = new ResourceManager("SelraNix.ML.MEDashBoardPlugin.MEDashBoardPlugin", typeof(MEDashBoardPlugin).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		/// <summary>
		///   Overrides the current thread's CurrentUICulture property for all
		///   resource lookups using this strongly typed resource class.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Continue Pending.
		/// </summary>
		internal static string CONTINUEPENDING {
			get {
				return ResourceManager.GetString("CONTINUEPENDING", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Trial period has expired.
		/// </summary>
		internal static string EVAL_EXPIRED {
			get {
				return ResourceManager.GetString("EVAL_EXPIRED", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Trial period expires in.
		/// </summary>
		internal static string EVAL_WILL_EXPIRE {
			get {
				return ResourceManager.GetString("EVAL_WILL_EXPIRE", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Support and Maintenance agreement expired.
		/// </summary>
		internal static string GP_EXPIRED {
			get {
				return ResourceManager.GetString("GP_EXPIRED", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Support and Maintenance agreement expires in.
		/// </summary>
		internal static string GP_WILL_EXPIRE {
			get {
				return ResourceManager.GetString("GP_WILL_EXPIRE", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to is.
		/// </summary>
		internal static string IS {
			get {
				return ResourceManager.GetString("IS", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Paused.
		/// </summary>
		internal static string PAUSED {
			get {
				return ResourceManager.GetString("PAUSED", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Pause Pending.
		/// </summary>
		internal static string PAUSEPENDING {
			get {
				return ResourceManager.GetString("PAUSEPENDING", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Running.
		/// </summary>
		internal static string RUNNING {
			get {
				return ResourceManager.GetString("RUNNING", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Start Pending.
		/// </summary>
		internal static string STARTPENDING {
			get {
				return ResourceManager.GetString("STARTPENDING", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Stopped.
		/// </summary>
		internal static string STOPPED {
			get {
				return ResourceManager.GetString("STOPPED", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Stop Pending.
		/// </summary>
		internal static string STOPPENDING {
			get {
				return ResourceManager.GetString("STOPPENDING", resourceCulture);
			}
		}
	}
}
