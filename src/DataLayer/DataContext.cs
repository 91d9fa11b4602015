/*
 * Gives the SDK one lazily created access point to a single static Siaqodb database. Setup must
 * run before any other member, because they all use the shared _db field. Save and SaveBatch
 * insert an object or update it when an object with the same id already exists. Get filters, skips
 * and takes, and Dispose closes the database until Setup is called again.
 */
using System;
using System.Linq;
using Sqo;
using Syranex.Core.Entities;
using System.Collections.Generic;
using System.Linq.Expressions;
using Syranex.Sdk.Util;
using Sqo.Exceptions;
using System.IO;

namespace Syranex.Sdk.DataLayer
{
    class DataContext : IDisposable
    {
        #region Private
        private static string _path;
        static DataContext instance;
        /// <summary>
        /// Static, so it is shared by every use of the class rather than owned by the singleton
        /// object.
        /// </summary>
        private static Siaqodb _db;
        #endregion Private

        private DataContext() { }

        #region Public Methods

        /// <summary>
        /// Lazy creation without a lock; building the object does not open the database.
        /// </summary>
        public static DataContext Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DataContext();
                }
                return instance;
            }
        }
        /// <summary>
        /// Returns true when the database opens directly. If opening throws, it deletes data.mdb
        /// under the path and opens again, returning false so the caller knows stored data was
        /// discarded. An exception from the second attempt is not caught.
        /// </summary>
        public bool Setup(string dbPath)
        {

            _path = dbPath;

            Sqo.SiaqodbConfigurator.SetLicense("YOUR_SIAQODB_LICENSE_KEY");

            try
            {
                _db = new Siaqodb(_path, 20971520, 200);

            }
            catch
            {
                File.Delete(_path + "/data.mdb");
                _db = new Siaqodb(_path, 20971520, 200);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the same upsert as Save once per item. A UniqueConstraintException is logged, and
        /// the loop goes on to the next item. Any other exception ends the loop, and items already
        /// handled stay saved.
        /// </summary>
        internal void SaveBatch<T>(IEnumerable<T> items, bool updateexisting = true) where T : ADbObject
        {

            foreach (var item in items)
            {
                try
                {
                    string itemId = item.id;
                    // The local copy of the id is what the query expression captures.
                    Expression<Func<T, bool>> where = x => x.id == itemId;
                    ISqoQuery<T> objectQuery = _db.Query<T>().Where(where);
                    if (objectQuery != null && objectQuery.Any())
                    {

                        // When updateexisting is false, an object that already exists is left
                        // unchanged and nothing is reported.
                        if (updateexisting)
                            _db.UpdateObjectBy("id", item);
                    }
                    else
                        _db.StoreObject(item);
                }
                catch (UniqueConstraintException ex)
                {
                    SyranexLog.write(ex.Message, SyranexLogType.Debug);
                }
            }

        }

        internal void Save<T>(T item, bool updateexisting = true) where T : ADbObject
        {
            try
            {
                string itemId = item.id;
                Expression<Func<T, bool>> where = x => x.id == itemId;
                ISqoQuery<T> objectQuery = _db.Query<T>().Where(where);
                if (objectQuery != null && objectQuery.Any())
                {

                    if (updateexisting)
                        _db.UpdateObjectBy("id", item);
                }
                else
                    _db.StoreObject(item);
            }
            catch (UniqueConstraintException ex)
            {
                SyranexLog.write(ex.Message, SyranexLogType.Debug);
            }
        }

        /// <summary>
        /// Without a predicate it loads every T, otherwise it runs the query. Skip is applied
        /// first, and count afterwards. For example, with 10 matches, skip 3 and count 5, the list
        /// holds matches 4 to 8. A MissingReferenceException during the query is logged and yields
        /// an empty list.
        /// </summary>
        internal List<T> Get<T>(System.Linq.Expressions.Expression<Func<T, bool>> predicate = null, int skip = 0, int? count = null)
        {
            var items = new List<T>();
            if (predicate == null)
            {
                IObjectList<T> all = _db.LoadAll<T>();
                if (all != null)
                    items = new List<T>(all.Skip(skip));
                else
                    return items;
            }
            else
            {
                try
                {
                    ISqoQuery<T> query = _db.Query<T>().Where(predicate);
                    if (query != null)
                        items = new List<T>(query.Skip(skip));
                    else
                        return items;
                }
                catch (UnityEngine.MissingReferenceException ex)
                {
                    SyranexLog.write(ex.Message, SyranexLogType.Debug);
                }
            }


            if (count != null)
                items = new List<T>(items.Take(count.Value));

            return items;
        }

        /// <summary>
        /// Returns the database's own result, or false when a unique constraint is violated.
        /// </summary>
        internal bool Update<T>(string key, T value) where T : ADbObject
        {
            try
            {
                return _db.UpdateObjectBy(key, value);
            }
            catch (UniqueConstraintException ex)
            {
                SyranexLog.write(ex.Message + " " + ex.StackTrace, SyranexLogType.Debug);
                return false;
            }
        }

        internal void RemoveObject(object obj)
        {
            _db.DeleteObjectBy("id", obj);
        }

        /// <summary>
        /// Returns -1 for null or empty keys without touching the database, otherwise the result of
        /// DeleteObjectBy; only the last key/value pair is logged.
        /// </summary>
        internal int Remove<T>(Dictionary<string, object> keys)
        {
            if (keys == null || keys.Keys.Count == 0)
                return -1;
            else
            {
                SyranexLog.write("Deleting item with value :" + keys.LastOrDefault(), SyranexLogType.Debug);
                return _db.DeleteObjectBy<T>(keys);
            }
        }

        /// <summary>
        /// Nulling _db makes a later Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
            if (_db != null)
            {
                _db.Dispose();
                _db = null;
            }
        }

        public void RemoveAllType<T>()
        {
            // Drops the whole type, removing every stored object of T.
            _db.DropType<T>();
            
        }

        #endregion Public Methods
    }
}
