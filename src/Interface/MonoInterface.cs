using UnityEngine;
namespace Syranex.Sdk.Interface
{
    /*
	* This class used as main class to call all interfaces
	*/
    public abstract class MonoInterface<T> : MonoBehaviour where T : MonoBehaviour, new()
    {
        /// <summary>
        /// A static field in a generic class is separate for each T, so each subclass keeps its own
        /// instance.
        /// </summary>
        private static T _instance;

        #region  Get and Set Instance

        /// <summary>
        /// Returns null until CreateInstance has been called.
        /// </summary>
        public static T GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Only the first call adds the component to the caller's GameObject; later calls are
        /// ignored.
        /// </summary>
        public static void CreateInstance(MonoBehaviour caller)
        {
            if (_instance == null)
            {
                _instance = caller.gameObject.AddComponent<T>();
            }
        }

        /// <summary>
        /// Checks only the device's reachability setting and does not contact any server.
        /// </summary>
        public bool CheckConnection()
        {
            if (Application.internetReachability == NetworkReachability.NotReachable)
                return false;
            return true;
        }

        #endregion
    }

}
