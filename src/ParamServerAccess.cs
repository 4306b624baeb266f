using Vector.ParameterServer;

namespace Vector.CANoe.TypeLibGenerator
{
    /// <summary>
    /// Wraps lazy access to one parameter-server scope manager and one private scope, both held in
    /// static fields with no locking.
    /// </summary>
    class ParamServerAccess
    {
        /// <summary>
        /// Minimum interface version for parameter server.
        /// </summary>
        private const uint PARAMSERVER_MIN_IF_VERSION = 0;

        /// <summary>
        /// Scope manager of the parameter server module.
        /// </summary>
        private static IParameterScopeManager mScopeManager = null;

        /// <summary>
        /// Gets the scope manager of the parameter server module.
        /// </summary>
        /// <returns>scope manager</returns>
        public static IParameterScopeManager ScopeManager
        {
            get
            {
                if (mScopeManager == null)
                {
                    // Created once on first access; the configuration steps below run only then,
                    // and their order matters.
                    mScopeManager = ParameterServerModule.CreateParameterScopeManager(false);

                    // set configuration of parameter server to prevent that this module is used by any other    
                    // 1. disable any use
                    long param0 = mScopeManager.Configuration ^ 48451291860783817;
                    // The XOR with the current configuration yields the value that disables other
                    // use; param0 is reused in step 3.
                    mScopeManager.SetConfiguration(param0);
                    // 2. enable own tool access
                    mScopeManager.SetConfiguration(0L);
                    // 3. create individual configuration
                    mScopeManager.SetConfiguration(((long)System.Diagnostics.Process.GetCurrentProcess().Id) ^ param0);
                }

                return mScopeManager;
            }
        }

        /// <summary>
        /// Private parameter scope object
        /// </summary>
        private static IParameterScope mParamScope = null;

        public static IParameterScope ParamScope
        {
            get
            {
                if (mParamScope == null)
                {
                    // Created lazily from ScopeManager, so reading this property also creates and
                    // configures the scope manager.
                    mParamScope = ScopeManager.CreatePrivateParameterScope();
                }

                return mParamScope;
            }
        }

        internal static void Init()
        {
        }

        internal static void Free()
        {
            // close all open databases
            if (mParamScope != null)
            {
                // Databases are closed before the scope is deleted.
                CloseAllDatabasesOfParameterScope(mParamScope);
                // The scope is cleared, so a later read of ParamScope creates a new one.
                ScopeManager.DeleteParameterScope(mParamScope);
                mParamScope = null;
            }
        }

        // close databases of parameter scope
        private static void CloseAllDatabasesOfParameterScope(IParameterScope scope)
        {
            while (true)
            {
                // Index 0 is read each pass because closing removes the database from the list; a
                // null entry ends the loop.
                IParameterDB dbObj = scope.ParameterDBs[0];
                if (dbObj == null)
                    break;
                scope.CloseParameterDB(dbObj);
            }

            while (true)
            {
                // Same pattern for control-variable databases.
                ICtrlVarDB dbObj = scope.CtrlVarDBs[0];
                if (dbObj == null)
                    break;
                scope.CloseCtrlVarDB(dbObj);
            }
        }

        // check whether version of found parameter server is compatible with this tool
        private static bool IsParameterServerCompatible()
        {
            uint major = 0;
            uint minor = 0;
            uint build = 0;
            string versionInfo = "";

            ScopeManager.GetVersionInfo(ref major, ref minor, ref build, ref versionInfo);

            // test minimum compatible version
            return (minor >= PARAMSERVER_MIN_IF_VERSION);
        }
    }
}
