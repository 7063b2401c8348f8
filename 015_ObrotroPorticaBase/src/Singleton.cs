/*
 * Lazily creates one shared T for each closed generic type on first Instance access, using
 * double-checked locking on a static lock object; Release clears the reference under the same
 * lock, so the next Instance access builds a fresh T.
 */
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Singleton class
    /// </summary>
    /// <typeparam name="T">The type of the single instance</typeparam>
    public class Singleton<T> where T : new()
    {
        static T _instance = default(T);
        static readonly object _lock = new object();

        /// <summary>
        /// Instance
        /// </summary>
        public static T Instance
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
                // The unlocked check skips locking once an instance exists; the inner check stops
                // two threads that both saw null from each creating a T.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            ft.Log("Create");
                            _instance = new T();
                        }
                    }
                }
                ft.Exit();
                return _instance;
            }
        }

        /// <summary>
        /// Release instance
        /// </summary>
        public static void Release()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            lock (_lock)
            {
                if (_instance != null)
                {
                    ft.Log("Destroy");
                    // Only drops the reference; callers already holding the old instance keep it.
                    _instance = default(T);
                }
            }
            ft.Exit();
        }
    }
}
