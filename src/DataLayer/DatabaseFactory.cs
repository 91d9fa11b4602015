/*
 * Holds a second, independent Siaqodb instance, created the first time Instance is read and opened
 * in a "database" folder under the current directory. GetDatabase returns it. After CloseDatabase
 * it returns null, because the constructor never runs again.
 */
using System;
using System.IO;
using Sqo;
using Syranex.Core.Entities;
using Syranex.Sdk.Util;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Core.Entities.DTO;

namespace Syranex.Sdk.DataLayer
{
    internal sealed class DatabaseFactory
    {

        private static Siaqodb _db;
        private static object syncRoot = new object();
        private DatabaseFactory()
        {
                Sqo.SiaqodbConfigurator.SetLicense("YOUR_SIAQODB_LICENSE_KEY");   
            
            _db = new Siaqodb(_path);
        }

        private static string _path
        {
            get
            {
                // For example, a current directory of /app gives /app/database.
                string path = string.Format("{0}{1}database", Environment.CurrentDirectory, Path.DirectorySeparatorChar);
                return path;
            }
        }
        private static volatile DatabaseFactory instance;
        internal static DatabaseFactory Instance
        {
            get
            {
                // Double-checked locking on syncRoot, together with the volatile field, ensures
                // that only one instance is built when threads race.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new DatabaseFactory();
                    }
                }

                return instance;
            }
        }

        internal Siaqodb GetDatabase()
        {
            return _db;
        }

        internal void CloseDatabase()
        {
            if (_db != null)
            {
                _db.Close();
                _db = null;
            }
        }
    }
}
