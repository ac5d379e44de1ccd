/*
 * Builds and runs SQL for entity CRUD through Dapper, taking column names from reflected entity
 * properties. DBEntityRepositoryCache keeps one property list per entity type, and each statement
 * is generated on first use, then stored in QueryCache under the type, an operation name and the
 * table name. Reads filter on isDeleted = 0, and DeleteByID only sets that flag. A repository
 * class marked CacheAll loads all rows into static per-T collections at Initialize; GetByID and
 * GetAll then read from them, and Create, Update, DeleteByID and Patch reload them afterwards.
 * Connection strings are set only by Initialize.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using CaldeDor.Cache;
using Dapper;
using CaldeDor.Exceptions;
using CaldeDor.Extensions;

namespace CaldeDor.Repositories.Dapper
{
    /// <summary>
    /// Property lists held here are shared by every repository type, whatever its generic argument.
    /// </summary>
    static class DBEntityRepositoryCache
    {
        static readonly PropertyCache _globalPropertiesCache = new PropertyCache();

        /// <summary>
        /// Keeps public properties that have no NotDatabaseFieldAttribute and have both a getter
        /// and a setter, private accessors included. Example: Id {get;set;}, Name {get; private
        /// set;} and Total {get;} give Id and Name.
        /// </summary>
        public static PropertyInfo[] GetOrAdd(Type entityType)
        {
            Dictionary<string, PropertyInfo> propertyInfos = _globalPropertiesCache.GetOrAdd(entityType.TypeHandle, key =>
            {
                return entityType.GetProperties()  //property list from type argument
                                    .Select(p => new { p, attr = p.GetCustomAttribute(typeof(NotDatabaseFieldAttribute)) }) //get custom attribute of NotDatabaseFieldAttrbute type
                                    .Where(c => c.attr == null && c.p.GetSetMethod(true) != null && c.p.GetGetMethod(true) != null) //check where property doens't have attibute, have set an get methods as well
                                    .Select(c => c.p) //get property info
                                    .ToDictionary(p => p.Name); // generate dictionary as result
            });

            // Allocates a new array on each call, so callers cannot change the cached dictionary
            // through it.
            return propertyInfos.Values.ToArray();
        }
    }

    /// <summary>
    /// By default the table name is the entity type name and the key column is "id"; subclasses
    /// change either by overriding EntityTableName and IdentityName.
    /// </summary>
    public class DBEntityRepositoryBase<T> : EntityRepositoryBase<T> where T : EntityBase, new()
    {
        protected string mainConnectionString;
        /// <summary>
        /// Only ReportsConnection reads this; it stays null when Initialize gets no second
        /// argument.
        /// </summary>
        protected string reportsConnectionString;
        /// <summary>
        /// These statics exist once per closed T and are shared by all instances. Once filled,
        /// GetByID and GetAll read only from them, and each write through this class loads them
        /// again.
        /// </summary>
        protected static Dictionary<Guid, T> CacheDictionary;
        /// <summary>
        /// Null means caching is off or not yet loaded. GetAll hands out this same list instance.
        /// </summary>
        protected static List<T> CacheList;

        protected PropertyInfo[] PropertiesThatExist
        {
            get { return this._propertiesThatExist.Value; }
        }

        /// <summary>
        /// Resolved on first access; the backing data comes from the process-wide
        /// DBEntityRepositoryCache, so each instance only holds a reference to it.
        /// </summary>
        readonly Lazy<PropertyInfo[]> _propertiesThatExist =
                                        new Lazy<PropertyInfo[]>(() => DBEntityRepositoryCache.GetOrAdd(typeof(T)));

        protected Type EntityType { get { return typeof(T); } }

        #region connections properties

        /// <summary>
        /// Returns a new, unopened connection on every access.
        /// </summary>
        protected SqlConnection MainConnection
        {
            get
            {
                return new SqlConnection(mainConnectionString);
            }
        }
        protected SqlConnection ReportsConnection
        {
            get
            {
                return new SqlConnection(reportsConnectionString);
            }
        }
        #endregion
        /// <summary>
        /// Static in a generic class, so each closed T has its own lock, just as it has its own
        /// cache.
        /// </summary>
        private static readonly object cacheLock = new object();
        /// <summary>
        /// GetAll queries the database here because CacheList is still null; the result is stored
        /// only if no other call filled the cache meanwhile. ToDictionary throws if two rows share
        /// an ID.
        /// </summary>
        void CacheAllValues()
        {
            if (CacheList == null)
            {
                lock (cacheLock)
                {
                    var list = GetAll();
                    if (CacheList == null)
                    {
                        CacheList = list;
                        CacheDictionary = list.ToDictionary(v => v.ID);
                    }
                }
            }
        }

        /// <summary>
        /// After a write, drops a filled cache and loads it again, so cached reads see the change.
        /// </summary>
        void RefreshCache()
        {
            // Does nothing when caching was never turned on, so writes never start caching on
            // their own. Between the reset and the reload, GetByID and GetAll fall back to the
            // database.
            lock (cacheLock)
            {
                if (CacheList != null)
                {
                    CacheList = null;
                    CacheDictionary = null;
                    CacheAllValues();
                }
            }
        }

        /// <summary>
        /// Used both as the key column name and as the SQL parameter name.
        /// </summary>
        protected virtual string IdentityName { get { return "id"; } }
        /// <summary>
        /// Also part of every QueryCache key, so overriding it gives separate cached statements.
        /// </summary>
        protected virtual string EntityTableName { get { return EntityType.Name; } }
        /// <summary>
        /// When true, the select statements gain the "(nolock)" table hint.
        /// </summary>
        protected virtual bool UseNolock { get { return false; } }

        public void Initialize(string mainConnString, string reportsConnString = null)
        {
            mainConnectionString = mainConnString;
            reportsConnectionString = reportsConnString;
            // The attribute is looked up on the runtime repository class with inherit set to
            // false, so it must sit on that concrete class, not on a base.
            var cache = GetType().GetCustomAttributes(typeof(CacheAllAttribute), false).FirstOrDefault();
            if (cache != null)
            {
                CacheAllValues();
            }
        }

      

        #region repository implementation
        /// <summary>
        /// base.Create runs first; the INSERT then binds each entity property to the parameter of
        /// the same name.
        /// </summary>
        public override void Create(T entity, Guid userID)
        {
            base.Create(entity, userID);

            string statement = GetCreateStatement();
            DapperHelper.ExecuteAction(MainConnection, c => c.Execute(statement, entity));
            RefreshCache();
        }

        public override void Update(T entity, Guid userID)
        {
            base.Update(entity, userID);

            string statement = GetUpdateStatement();
            DapperHelper.ExecuteAction(MainConnection, c => c.Execute(statement, entity));
            RefreshCache();
        }

        /// <summary>
        /// Soft delete: the row stays in the table and drops out of every generated select through
        /// their isDeleted = 0 filter.
        /// </summary>
        public override void DeleteByID(Guid id, Guid userID)
        {
            string statement = string.Format("UPDATE [{0}] SET [isDeleted] = @isDeleted, lastSavedBy = @currentUserID, lastSavedDate = @lastSavedDate WHERE [{1}] = @{1}", EntityTableName, IdentityName);
            var parameters = new DynamicParameters();
            parameters.Add(IdentityName, id);
            parameters.Add("isDeleted", 1);
            parameters.Add("currentUserID", userID);
            parameters.Add("lastSavedDate", DateTime.UtcNow);
            DapperHelper.ExecuteAction(MainConnection, c => c.Execute(statement, parameters));
            RefreshCache();
        }

        /// <summary>
        /// A key passes only if it names a mapped property, compared without case, and is not
        /// isDeleted. Example: {"name", "IsDeleted", "foo"} leaves only "name". Passing keys are
        /// written into the SQL text as column and parameter names.
        /// </summary>
        bool IsPatchableKey(KeyValuePair<string, object> p)
        {
            return !p.Key.IsIgnoreCaseEqual("isdeleted") && PropertiesThatExist.Any(pr => pr.Name.IsIgnoreCaseEqual(p.Key));
        }

        /// <summary>
        /// With the cache loaded, an unknown or soft-deleted ID yields default(T) without a query,
        /// because the cache holds only rows with isDeleted = 0.
        /// </summary>
        public override T GetByID(Guid id)
        {
            if (CacheDictionary != null)
            {
                T value;
                CacheDictionary.TryGetValue(id, out value);
                return value;
            }

            string statement = GetSelectByIdStatement();

            var parameters = new DynamicParameters(IdentityName);
            parameters.Add(IdentityName, id);
            var list = DapperHelper.ExecuteQuery<T>(MainConnection, statement, parameters);

            // Throws if more than one row matches the ID.
            return list.SingleOrDefault();
        }

        public override List<T> GetAll()
        {
            // Callers get the shared list itself; changing it changes what every later cached read
            // sees.
            if (CacheList != null)
            {
                return CacheList;
            }
            string selectAllStatement = GetSelectAllStatement();
            return DapperHelper.ExecuteQuery<T>(MainConnection, selectAllStatement).ToList();
        }



        public override void Patch(Guid id, Delta<T> deltaEntity, Guid currentUserID)
        {
            Ensure.Argument.NotEmpty(id, "id");
            Ensure.Argument.NotNull(deltaEntity, "deltaEntity");
            Ensure.Argument.NotEmpty(currentUserID, "currentUserID");

            var updateNewValues = "UPDATE [" + EntityTableName + "]";
            var setNewValues = new StringBuilder(" SET [LastSavedBy] = @LastSavedBy, [LastSavedDate] = @LastSavedDate");
            var updateCondition = " WHERE [{0}] = @{0}".F(IdentityName);

            var setData = deltaEntity.GetData();

            var parameters = new DynamicParameters();

            foreach (var s in setData.Where(p => IsPatchableKey(p)))
            {
                setNewValues.Append(", [" + s.Key + "] = @" + s.Key);
                parameters.Add(s.Key, s.Value);
            }

            //add where parameter & currentuser kparameters
            parameters.Add(IdentityName, id);
            parameters.Add("LastSavedBy", currentUserID);
            parameters.Add("LastSavedDate", DateTime.UtcNow);


            // The SET list always begins with the two audit columns, so appended fields can safely
            // start with a comma.
            var updateExec = updateNewValues + setNewValues + updateCondition;

            DapperHelper.ExecuteAction(MainConnection, c => c.Execute(updateExec, parameters));
            RefreshCache();
        }


        /// <summary>
        /// Null or empty criteria go to GetAll and may be served from the cache; any other criteria
        /// always query the database.
        /// </summary>
        public override List<T> GetByCriteria(Criteria<T> criteria = null)
        {
            //if no criteria passed as argument return all objects
            if (criteria == null)
            {
                return GetAll();
            }
            var parameters = new DynamicParameters();

            var conditionDic = criteria.GetData();

            if (conditionDic.Count == 0) return GetAll();

            var query = new StringBuilder();

            foreach (var s in conditionDic.Where(p => IsPatchableKey(p)))
            {
                // Each condition is appended as " AND ...", which relies on the select statement
                // already ending in "WHERE [isDeleted] = 0". If every key is filtered out, the
                // query returns all non-deleted rows.
                query.Append(" AND [" + s.Key + "] = @" + s.Key);
                parameters.Add(s.Key, s.Value);
            }

            var selectStatement = string.Format("{0}{1}", GetSelectAllStatement(), query);

            return DapperHelper.ExecuteQuery<T>(MainConnection, selectStatement, parameters).ToList();
        }

        #endregion

        #region GetCreateStatement
        /// <summary>
        /// Caches under the given type but with this repository's table name in the key.
        /// </summary>
        protected string GetCreateStatement(Type type)
        {
            string statement = QueryCache.GetQuery(type, "Create", EntityTableName);

            if (statement == null)
            {
                statement = GenerateCreateStatement(type);
                QueryCache.AddQuery(type, "Create", EntityTableName, statement);
            }

            return statement;
        }

        protected string GetCreateStatement()
        {
            string statement = QueryCache.GetQuery(EntityType, "Create", EntityTableName);

            if (statement == null)
            {
                statement = GenerateCreateStatement();
                QueryCache.AddQuery(EntityType, "Create", EntityTableName, statement);
            }

            return statement;
        }

        protected virtual string GenerateCreateStatement(PropertyInfo[] properties)
        {
            var insert = "INSERT INTO [" + EntityTableName + "]";
            var names = new StringBuilder("(");
            var values = new StringBuilder(" VALUES (");
            int count = properties.Length;
            names.Append("[isDeleted],");
            values.Append("0,");
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    names.Append(",");
                    values.Append(",");
                }

                if (properties[i].Name.IsIgnoreCaseEqual(IdentityName))
                {
                    names.Append("[" + IdentityName + "]");
                }
                else
                {
                    names.Append("[" + properties[i].Name + "]");
                }

                values.Append("@" + properties[i].Name);

                // Both closing parentheses are added during the last iteration.
                if (i == count - 1)
                {
                    names.Append(")");
                    values.Append(")");
                }
            }

            return insert + names + values;
        }

        /// Return the create statement (insert statement) for this entity type
        protected virtual string GenerateCreateStatement(Type type)
        {
            PropertyInfo[] properties = DBEntityRepositoryCache.GetOrAdd(type);
            return GenerateCreateStatement(properties);
        }

        protected virtual string GenerateCreateStatement()
        {
            return GenerateCreateStatement(PropertiesThatExist);
        }
        #endregion

        #region GetUpdateStatement

        protected string GetUpdateStatement()
        {
            string statement = QueryCache.GetQuery(this.EntityType, "Update", this.EntityTableName);

            if (statement == null)
            {
                statement = GenerateUpdateStatement();
                QueryCache.AddQuery(EntityType, "Update", EntityTableName, statement);
            }

            return statement;
        }

        protected virtual string GenerateUpdateStatement(PropertyInfo[] properties)
        {
            var update = "UPDATE [" + this.EntityTableName + "]";
            var set = new StringBuilder(" SET ");
            var where = new StringBuilder(" WHERE [" + IdentityName + "] = @id");

            for (int i = 0; i < properties.Length; i++)
            {
                if (!properties[i].Name.IsIgnoreCaseEqual("id") &&
                    !properties[i].Name.IsIgnoreCaseEqual("isdeleted") &&
                    !properties[i].Name.IsIgnoreCaseEqual("createddate") &&
                    !properties[i].Name.IsIgnoreCaseEqual("createdby"))
                {
                    // A comma is added only once the SET text has grown past its initial " SET ",
                    // which means a column has already been written.
                    if (set.Length > " SET ".Length)
                    {
                        set.Append(",");
                    }

                    set.Append("[" + properties[i].Name + "] = @" + properties[i].Name);
                }
            }

            return update + set + where;
        }

        /// <summary>
        /// Uses the given type's properties but this repository's table name.
        /// </summary>
        protected virtual string GenerateUpdateStatement(Type type)
        {
            PropertyInfo[] properties = DBEntityRepositoryCache.GetOrAdd(type);
            return GenerateUpdateStatement(properties);
        }

        protected virtual string GenerateUpdateStatement()
        {
            return GenerateUpdateStatement(PropertiesThatExist);
        }

        #endregion

        #region GetSelectAllStatement

        protected string GetSelectAllStatement()
        {
            string statement = QueryCache.GetQuery(EntityType, "GetAll", EntityTableName);

            if (statement == null)
            {
                statement = GenerateSelectAllStatement();
                QueryCache.AddQuery(EntityType, "GetAll", EntityTableName, statement);
            }

            return statement;
        }

        /// <summary>
        /// Example for [ID, Name] with UseNolock: "SELECT [ID],[Name] FROM [T] (nolock) WHERE
        /// [isDeleted] = 0". GetByCriteria appends to the trailing WHERE clause.
        /// </summary>
        protected virtual string GenerateSelectAllStatement(PropertyInfo[] properties)
        {
            var select = new StringBuilder("SELECT ");

            for (int i = 0; i < properties.Length; i++)
            {
                if (i > 0)
                {
                    select.Append(",");
                }
                select.Append("[" + properties[i].Name + "]");
            }

            var from = " FROM [" + EntityTableName + "]" + (UseNolock ? " (nolock)" : "");

            var condition = " WHERE [isDeleted] = 0";

            return select + from + condition;
        }

        protected virtual string GenerateSelectAllStatement(Type type)
        {
            PropertyInfo[] properties = DBEntityRepositoryCache.GetOrAdd(type);
            return GenerateSelectAllStatement(properties);
        }

        protected virtual string GenerateSelectAllStatement()
        {
            return GenerateSelectAllStatement(PropertiesThatExist);
        }

        #endregion

        #region GetSelectByIdStatement
        protected string GetSelectByIdStatement()
        {
            string statement = QueryCache.GetQuery(EntityType, "GetByID", EntityTableName);

            if (statement == null)
            {
                statement = GenerateSelectByIdStatement();
                QueryCache.AddQuery(EntityType, "GetByID", EntityTableName, statement);
            }

            return statement;
        }

        protected virtual string GenerateSelectByIdStatement(PropertyInfo[] properties)
        {
            var select = new StringBuilder("SELECT ");

            for (int i = 0; i < properties.Length; i++)
            {
                if (i > 0)
                {
                    select.Append(",");
                }
                select.Append("[" + properties[i].Name + "]");
            }

            var from = " FROM [" + EntityTableName + "]" + (UseNolock ? " (nolock)" : "");

            var condition = " WHERE [{0}] = @{0} AND [isDeleted] = 0".F(IdentityName);

            return select + from + condition;
        }

        protected virtual string GenerateSelectByIdStatement(Type type)
        {
            PropertyInfo[] properties = DBEntityRepositoryCache.GetOrAdd(type);
            return GenerateSelectByIdStatement(properties);
        }

        protected virtual string GenerateSelectByIdStatement()
        {
            return GenerateSelectByIdStatement(PropertiesThatExist);
        }
        #endregion

    }
}
