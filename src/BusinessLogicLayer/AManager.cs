/*
 * Generic base for lazily created shared managers that store and read database objects through
 * DataContext and send backend requests through Backend. Callers reach the one instance through
 * Instance, then use Save, Get or ExecuteRequest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Syranex.Core;
using Syranex.Core.Entities;
using UnityEngine;
using Syranex.Core.JsonTools;
using Syranex.Sdk.Network;
using Syranex.Sdk.DataLayer;

namespace Syranex.Sdk.BusinessLogicLayer
{
    public abstract class AManager<T> where T : class, new()
    {
        private static T _instance;

        internal JsonHelper helper = new JsonHelper();

        /// <summary>
        /// The instance.
        /// </summary>
        public static T Instance
        {
            get
            {
                // The instance is created on first access, and later calls return the same object.
                if (_instance == null)
                    _instance = new T();

                return _instance;
            }
        }

        protected AManager() { }

        internal void Save<U>(U item, bool updateexisting = true) where U : ADbObject
        {
            DataContext.Instance.Save<U>(item, updateexisting);
        }

        public U Get<U>(string id) where U:ADbObject
        {
            // Returns null when no stored object has this id.
            return DataContext.Instance.Get<U>(x => x.id == id).FirstOrDefault();
        }


        internal WWW ExecuteRequest<U>(string action, U requestbody,string url="",bool post = true) where U : ICollection
        {
			// An empty url is built from the backend address and the action, so action "login"
			// gives "{address}/login".
			if (String.IsNullOrEmpty(url))
			{
				url = String.Format("{0}/{1}", Backend.SyranexBackendAddress, action);
			}

            var www = Backend.Query<U>(url, requestbody, post);

            return www;
        }
    }
}
