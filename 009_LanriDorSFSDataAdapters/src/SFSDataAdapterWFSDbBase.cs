using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using LanriDor.SFSDataAdapters.Dialects;
using System.Globalization;
using LanriDor.SFSDataAdapters.Filter;
using OSGeo.OGR;
using IxvaTo.Common.Localization;




namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Provides a base class for SFS Data Adapters based in DB and WFS
    /// </summary>
    /// <seealso cref="SFSDataAdapterWFSBase" />
    /// <seealso cref="IWFSDataProviderTransactional" />
    public abstract class	SFSDataAdapterWFSDbBase : SFSDataAdapterWFSBase, IWFSDataProviderTransactional
    {
        #region Protected properties

        /// <summary>
        /// Gets the database provider factory.
        /// </summary>
        /// <value>
        /// The database provider factory.
        /// </value>
        protected abstract DbProviderFactory DbProviderFactory { get; }

        /// <summary>
        /// Gets or sets the database connection.
        /// </summary>
        /// <value>
        /// The database connection.
        /// </value>
        protected virtual DbConnection Connection { get; set; }

        /// <summary>
        /// Gets or sets the database command.
        /// </summary>
        /// <value>
        /// The database command.
        /// </value>
        protected virtual DbCommand Command { get; set; }

        /// <summary>
        /// Gets or sets the database transaction.
        /// </summary>
        /// <value>
        /// The database transaction.
        /// </value>
        protected virtual DbTransaction Transaction { get; set; }

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>
        /// The connection string.
        /// </value>
        /// <remarks>
        /// By default logs connection string information so that e.g. misconfigurations are easier. However, the password should not be logged.
        /// If the component has some other sensitive data, the component should remove that so that connection string can still be logged.
        /// </remarks>
        protected virtual string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the dialect.
        /// </summary>
        /// <value>
        /// The dialect.
        /// </value>
        protected virtual Dialects.DialectBase Dialect { get; set; }

        /// <summary>
        /// Gets or sets the t information.
        /// </summary>
        /// <value>
        /// The t information.
        /// </value>
        protected virtual TableInformation TInfo { get; set; }
        #endregion

        /// <summary>
        /// Gets the type of the geometry column.
        /// </summary>
        /// <value>
        /// The type of the geometry column.
        /// </value>
        public virtual string GeometryColumnType => null;

        /// <summary>
        /// Collects blocks from every Update, Delete and geometry write of the transaction, which
        /// the caller invalidates once all of them have run.
        /// </summary>
        private List<LayerBlock> _affectedBlocks = new List<LayerBlock>();


        public SFSDataAdapterWFSDbBase()
            : base() { }

        #region IWFSDataProviderTransactional Members
        /// <summary>
        /// Gets the blocks affected by the last Update or Delete operation.
        /// </summary>
        /// <example>
        /// Find out the blocks affected by the Delete operation.
        /// <code> void DeleteFeatures()
        ///{
        ///    LayerAttribute attr = new LayerAttribute();
        ///    attr.ID = 0;
        ///    attr.Name = "elev";
        ///    attr.opt_Value = "2637.34";
        ///    Dictionary&lt;string, string&gt; dictTest = new Dictionary&lt;string, string&gt;();
        ///    dictTest.Add("id", "107552");
        ///    ExpressionAttribute eAttr = new ExpressionAttribute(new NameExpression("elev"), new ConstantExpression("2637.34"), BinaryExpression.BinaryOperatorType.EQ);
        ///
        ///    wfs.Delete(new List&lt;LayerAttribute&gt; { attr }, eAttr);
        ///
        ///    LayerBlock result = wfs.AffectedBlocks.First();}</code>
        /// </example>
        /// <value>
        /// The affected blocks.
        /// </value>
        public virtual IEnumerable<LayerBlock> AffectedBlocks => _affectedBlocks;

        /// <summary>
        /// Updates features with a given criterion and updates the values of certain attributes.
        /// </summary>
        /// <param name="attributes">The attributes describing the columns of the SFS data source.</param>
        /// <param name="propertiesToUpdate">A dictionary mapping names of features attributes to strings containing their updated value.</param>
        /// <param name="criterion">An AbstractCriterion describing the features to be updated.</param>
        /// <returns>The number of features updated by the operation, or -1 if the feature adapter can not determine this.</returns>
        /// <remarks><para>Use this to change existing features if the WFS transaction interface is supported.</para>
        /// <para>If criterion is not specified, all features are updated.</para></remarks>
        /// <example>
        /// Update a feature altering some of its attributes.
        /// <code> int UpdateFeatureById()
        ///{
        /// LayerAttribute attr = new LayerAttribute();
        /// attr.ID = 0;
        /// attr.Name = "elev";
        /// attr.opt_Value = "2637.34";
        ///
        /// Dictionary&lt;string, string&gt; dictTest = new Dictionary&lt;string, string&gt;();
        /// dictTest.Add("id", "107552");
        ///
        /// ExpressionAttribute eAttr = new ExpressionAttribute(new NameExpression("elev"), new ConstantExpression("2637.34"), BinaryExpression.BinaryOperatorType.EQ);
        ///
        /// return wfs.Update(new List&lt;LayerAttribute&gt; { attr }, dictTest, eAttr);
        ///}</code></example>
        public virtual int Update(List<LayerAttribute> attributes, Dictionary<string, string> propertiesToUpdate, AbstractCriterion criterion)
        {
            // Must precede the criterion SQL and the typed values, which read column information
            // from TInfo.
            TInfo.SetAttributes(attributes);

            // save affected blocks
            _affectedBlocks.AddRange(EnumerateBlocksAffectedByCriterion(criterion));
            // The id column is never written by an update, even when the caller supplies it.
            propertiesToUpdate.Remove(TInfo.IdColumn);

            // swap the GML Geometry name with the Geom column name
            if (propertiesToUpdate.ContainsKey("Geom")) {
                // Callers send geometry under the GML name "Geom"; it is re-keyed to the table's
                // real geometry column before columns are checked and SQL is built.
                var geom = propertiesToUpdate["Geom"];
                propertiesToUpdate.Remove("Geom");
                propertiesToUpdate[TInfo.GeomColumn] = geom;
            }

            // Property names are pasted into the SQL text as column names, so each must match a
            // known column; only values travel as parameters.
            EnsureKnownColumns(attributes, propertiesToUpdate.Keys);

            // run the update statement
            Command.Parameters.Clear();
            // Clear the parameters first: the criterion and the property fragments both add
            // parameters to this same command while the text is being built.
            Command.CommandText = string.Format(CultureInfo.InvariantCulture, " update {0} set {1} where {2} ",
                Dialect.SafeTableName(_layerInfo.ID), Join(EnumeratePropertiesAsSqlFragmentsForUpdate(propertiesToUpdate), ","), criterion == null ? "1=1" : criterion.GetSql(Dialect, TInfo, Command));

            try {
                // Affected blocks are already recorded before this runs, so they stay in the list
                // even if the update fails.
                return Command.ExecuteNonQuery();
            }
            catch(DbException e) {
                throw new SFSDbException(Command, e);
            }
        }

        /// <summary>
        /// Deletes feature with a given criterion.
        /// </summary>
        /// <param name="attributes">The attributes describing the columns of the SFS data source.</param>
        /// <param name="criterion">An AbstractCriterion describing the features to be deleted.</param>
        /// <returns>The number of features deleted by the operation, or -1 if the feature adapter can not determine this.</returns>
        /// <example>
        /// Delete a feature using a criterion.
        /// <code> void DeleteFeatures()
        /// {
        ///    LayerAttribute attr = new LayerAttribute();
        ///    attr.ID = 0;
        ///    attr.Name = "elev";
        ///    attr.opt_Value = "2637.34";
        ///    ExpressionAttribute eAttr = new ExpressionAttribute(new NameExpression("elev"), new ConstantExpression("2637.34"), BinaryExpression.BinaryOperatorType.EQ);
        ///
        ///    wfs.Delete(new List&lt;LayerAttribute&gt; { attr }, eAttr);
        ///}</code>
        /// </example>
        public virtual int Delete(List<LayerAttribute> attributes, AbstractCriterion criterion)
        {
            TInfo.SetAttributes(attributes);

            // save effected blocks
            _affectedBlocks.AddRange(EnumerateBlocksAffectedByCriterion(criterion));

            Command.Parameters.Clear();

            // Parameters are cleared before GetSql so that the criterion's parameters are the only
            // ones on the command.
            Command.CommandText = string.Format(CultureInfo.InvariantCulture, "delete from {0} where {1}", Dialect.SafeTableName(_layerInfo.ID), criterion.GetSql(Dialect, TInfo, Command));

            try {
                return Command.ExecuteNonQuery();
            }
            catch (DbException e) {
                throw new SFSDbException(Command, e);
            }
        }

        /// <summary>
        /// Inserts a new feature into WFS-blocked data with specified attributes.
        /// </summary>
        /// <param name="attributes">Attributes describing the table.</param>
        /// <param name="properties">A Dictionary mapping attribute names to their values.</param>
        /// <returns>New ID of the inserted feature</returns>
        /// <remarks><para>Use this to add new features if the WFS transaction interface is supported.</para></remarks>
        /// <example>
        /// Insert a new feature into WFS-blocked data.
        /// <code> void InsertFeature()
        ///{
        ///Dictionary&lt;string, string&gt; dictTest = new Dictionary&lt;string, string&gt;();
        ///
        ///dictTest.Add("id", "5000");
        ///dictTest.Add("class", "Government");
        ///
        ///wfs.insert(new List&lt;LayerAttribute&gt; { attr }, dictTest);
        ///}</code>
        /// </example>
        public virtual string Insert(List<LayerAttribute> attributes, Dictionary<string, string> properties)
        {
            // An insert with no columns would produce an empty column list, so it is rejected up
            // front.
            if (properties.Count == 0) {
                throw new Exception(IxvaTo.Common.Localization.Localization.L._("SFSBaseAdapterDB_InsertNoAttributes"));
            }
            TInfo.SetAttributes(attributes);

            // swap the GML Geometry name with the Geom column name
            if (properties.ContainsKey("Geom")) {
                var geom = properties["Geom"];
                properties.Remove("Geom");
                properties[TInfo.GeomColumn] = geom;
            }

            EnsureKnownColumns(attributes, properties.Keys);

            // A first failure is retried once without the id column, for tables whose ids are
            // generated; if the retry also fails, the first exception is reported because it
            // explains the real cause.
            try {
                return InsertImpl(attributes, properties);
            }
            catch (DbException firstEx) {
                try {
                    properties.Remove(TInfo.IdColumn);
                    return InsertImpl(attributes, properties);
                }
                catch (DbException) {
                    // if the insert failed with the provided id then try without the id (because tables might have auto-generated ids)
                    throw new SFSDbException(Command, firstEx);
                }
            }
        }

        private string InsertImpl(List<LayerAttribute> attributes, Dictionary<string, string> properties)
        {

            // A blank or "0" id is dropped so the database assigns one, but only when other
            // columns remain; with the id as the sole property it is kept, to avoid an empty
            // column list. For example, {id:"0", class:"A"} inserts only class.
            var propertiesToUpdate = properties.Count > 1 && properties.ContainsKey(TInfo.IdColumn) && (string.IsNullOrEmpty(properties[TInfo.IdColumn]?.Trim()) || properties[TInfo.IdColumn].Trim() == "0") ?
                properties.Where(x => x.Key != TInfo.IdColumn).ToDictionary(y => y.Key, y => y.Value) : properties;

            Command.Parameters.Clear();
            // The dialect's trailing clause, if any, makes the statement return the new id, which
            // ExecuteScalar picks up.
            Command.CommandText = string.Format(CultureInfo.InvariantCulture, "insert into {0} ( {1} ) values ( {2} ) {3} ", Dialect.SafeTableName(_layerInfo.ID), Join(propertiesToUpdate.Keys, ","), Join(EnumeratePropertiesAsSqlFragmentsForInsert(propertiesToUpdate), ","), Dialect.ReturnInsertedIdClause());
                       
            // Added after the property fragments so their parameters come first; it is the
            // fallback source of the id when ExecuteScalar returns null.
            var insertedIdParam = AddParameter("insertedId", null);
            // The insertedId should have ReturnValue direction, but since SQLite does not support it, and making it output would cause issues, just leave it for other providers.
            if (!(insertedIdParam is SQLiteParameter)) {
                insertedIdParam.Direction = ParameterDirection.ReturnValue;
            }
            // A size is set because some providers need one on non-input string parameters.
            insertedIdParam.Size = 100;

            var result = Command.ExecuteScalar();

            if (result != null)
            {
                return result.ToString();
            }

            // Reached only when the statement returns no scalar; the id is then read from the
            // return-value parameter.
            return insertedIdParam.Value.ToString();
        }

        /// <summary>
        /// Explicitly starts a database transaction. All following queries will operate under given transaction until <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/> are called.
        /// NOTE: an exception is thrown if <paramref name="Transaction"/> is already in transaction.
        /// </summary>
        public virtual void BeginTransaction()
        {
            // Nested transactions are refused; commit or rollback resets the Transaction property,
            // so a new Begin is allowed afterwards.
            if (Transaction != null) {
                throw new Exception("Transaction already open");
            }

            Transaction = Connection.BeginTransaction();
            Command.Transaction = Transaction;
        }

        /// <summary>
        /// Explicitly commits transaction begin in a <see cref="BeginTransaction"/>. Resources reserved by transaction are released.
        /// NOTE: if no transaction is open, no actions are performed.
        /// </summary>
        public virtual void CommitTransaction()
        {
            if (Transaction != null) {
                Transaction.Commit();
                Transaction.Dispose();
                Transaction = null;
            }
            // The command is detached whether or not a transaction existed, so later statements
            // run outside any transaction.
            Command.Transaction = null;
        }

        /// <summary>
        /// Explicitly rollbacks transaction begin in a <see cref="BeginTransaction"/>. Resources reserved by transaction are released.
        /// NOTE: if no transaction is open, no actions are performed.
        /// </summary>
        public virtual void RollbackTransaction()
        {
            if (Transaction != null) {
                Transaction.Rollback();
                Transaction.Dispose();
                Transaction = null;
            }
            Command.Transaction = null;
        }

        // get block for each item matching the criterion
        private IEnumerable<LayerBlock> EnumerateBlocksAffectedByCriterion(AbstractCriterion criterion)
        {
            // Runs on the shared Command, so callers must set their own text and parameters after
            // this query has been fully read.
            Command.Parameters.Clear();

            // construct query that selects just boundary for the result set
            string sql = Dialect.SelectBBoxClause();
            sql += Dialect.FromClause();
            sql += Dialect.WhereClause(criterion == null ? new List<string>() : new List<string> { criterion.GetSql(Dialect, TInfo, Command) });
            Command.CommandText = sql;

            DbDataReader reader = null;
            try {
                // Execution sits outside the using block because a yield iterator cannot catch
                // exceptions around a yield return.
                reader = Command.ExecuteReader();
            }
            catch (DbException e) {
                throw new SFSDbException(Command, e);
            }

            using (reader) {
                var dataset = new SFSDataSetDatabase(reader, SFSDataItemCreator, false);
                foreach (var item in dataset.Items) {
                    var block = item.GetBoundingBox();
                    // Rows with no bounding geometry add no block.
                    if (block == null) {
                        continue;
                    }
                    yield return block;
                }
            }
        }

        // Verifies that every property name is a column of the layer (an attribute, the id column or the geometry column)
        private void EnsureKnownColumns(List<LayerAttribute> attributes, IEnumerable<string> names)
        {
            // The comparison ignores case, so "ELEV" and "elev" both pass; the id and geometry
            // columns are always allowed.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { TInfo.IdColumn, TInfo.GeomColumn };
            if (attributes != null) {
                foreach (var attribute in attributes) {
                    known.Add(attribute.Name);
                }
            }
            foreach (var name in names) {
                if (name == null || !known.Contains(name)) {
                    throw new ArgumentException("Unknown attribute: " + name);
                }
            }
        }

        // Joins values with the specified separator
        private static string Join(IEnumerable<string> values, string separator)
        {
            var sb = new StringBuilder(100);
            foreach (var property in values) {
                sb.Append(property);
                sb.Append(separator);
            }
            // Trims the trailing separator; with no values the builder is empty and "" is
            // returned. For example, ["a","b"] with "," gives "a,b".
            if (sb.Length >= separator.Length) {
                sb.Remove(sb.Length - separator.Length, separator.Length);
            }
            return sb.ToString();
        }

        // Transforms a dictionary of properties to a sequence of possibly database-specific expressions parameterized with query parameters. Use in Insert.
        private IEnumerable<string> EnumeratePropertiesAsSqlFragmentsForInsert(Dictionary<string, string> properties)
        {
            return EnumeratePropertiesAsSqlFragments(properties, false);
        }

        // Transforms a dictionary of properties to a sequence of possibly database-specific expressions parameterized with query parameters. Use in Update.
        private IEnumerable<string> EnumeratePropertiesAsSqlFragmentsForUpdate(Dictionary<string, string> properties)
        {
            return EnumeratePropertiesAsSqlFragments(properties, true);
        }

        // Transforms a dictionary of properties to a sequence of possibly database-specific expressions parameterized with query parameters.
        private IEnumerable<string> EnumeratePropertiesAsSqlFragments(Dictionary<string, string> properties, bool isUpdate)
        {
            // {0} is the column, {1} the parameter prefix, {2} the geometry constructor. With
            // prefix "@" and constructor "F", column g gives "F(@g,@g_srid)".
            var GeometryPropertyFormat = "{2}({1}{0},{1}{0}_srid)";
            var PropertyFormat = "{1}{0}";

            if (isUpdate) {
                // An update needs "col = value" pairs; an insert takes only the value, because its
                // column list is written separately.
                GeometryPropertyFormat = "{0} = " + GeometryPropertyFormat;
                PropertyFormat = "{0} = " + PropertyFormat;
            }

            // The method is lazy: parameters are added only as Join enumerates it, so it must be
            // enumerated exactly once per command.
            foreach (var property in properties.Keys) {
                if (property == TInfo.GeomColumn) {
                    // The geometry arrives as GML and goes to the database as WKB, using the
                    // dialect's parameter conversion.
                    using (var geom = OSGeo.OGR.Geometry.CreateFromGML(properties[property])) {
                        var wkb = new byte[geom.WkbSize()];
                        geom.ExportToWkb(wkb);

                        AddParameter(TInfo.GeomColumn, Dialect.GetGeometryParameterValue(Connection, wkb));

                        // save affected block
                        _affectedBlocks.Add(GetBoundingBoxOfGeometry(geom));
                    }

                    if (Command is SQLiteCommand) {
                        // For SQLite the string "null" maps to -1; any other non-integer SRID
                        // makes int.Parse throw.
                        AddParameter(TInfo.GeomColumn + "_srid", TInfo.Srid == "null" ? -1 : int.Parse(TInfo.Srid));
                    }
                    else if (Dialect.GetType() == typeof(PostGIS2SQLDialect)) {
                        // in this dialect the Srid parameter must be able to be converted to an int
                        int srid = 0;
                        // An unparsable or null SRID becomes 0 instead of throwing.
                        int.TryParse(TInfo.Srid ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out srid);
                        AddParameter(TInfo.GeomColumn + "_srid", srid);
                    }
                    else {
                        AddParameter(TInfo.GeomColumn + "_srid", TInfo.Srid);
                    }
                    yield return String.Format(CultureInfo.InvariantCulture, GeometryPropertyFormat, TInfo.GeomColumn, Dialect.GetParameterPrefix(), (Dialect.GeometryConstructorName()));
                }
                else {
                    AddParameter(property, TInfo.ToTypedValue(property, properties[property]));
                    yield return String.Format(CultureInfo.InvariantCulture, PropertyFormat, property, Dialect.GetParameterPrefix());
                }
            }
        }

        // Helper method to convert OgrGeometry to LayerBlock
        private static LayerBlock GetBoundingBoxOfGeometry(Geometry geom)
        {
            using (var env = new Envelope()) {
                geom.GetEnvelope(env);
                // The block is built as (minX, maxY, maxX, minY).
                return new LayerBlock(env.MinX, env.MaxY, env.MaxX, env.MinY);
            }
        }

        #endregion


        #region SFSDataAdapterWFSBase Members

        /// <summary>
        /// Opens a connection to the data source.
        /// </summary>
        public override void OpenConnection()
        {
            // close active connection/command
            CloseConnection();

            // Create new connection/command
            Connection = DbProviderFactory.CreateConnection();
            Connection.ConnectionString = ConnectionString;
            // Turns pooling off only when the connection string carries exactly "POOLING=True;",
            // so case and spacing must match.
            Connection.ConnectionString = Connection.ConnectionString.Replace("POOLING=True;", "POOLING=False;");
            SetSslCertificate(Connection);
            Command = DbProviderFactory.CreateCommand();
            Command.Connection = Connection;

            // open a connection with the provided connection string
            Connection.Open();

            if (Dialect != null) {         
                // Reset on each open; GetData sets it again from GeometryColumnType before every
                // query.
                Dialect.ConsiderGeographyType = false;
            }

            // load the SpatiaLite extensions if this connection is going to SQLite
            try {
                // Any failure while loading SpatiaLite is swallowed, so the connection stays open
                // without the extension.
                if (Connection.GetType() == typeof(SQLiteConnection)) {
                    var connection = (SQLiteConnection)Connection;

                    connection.EnableExtensions(true);
                    // different versions are not compatible on Linux. Load the generic version that should work with own compiled library.
                    connection.LoadExtension("mod_spatialite");
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Allows subclass adapters to set an SSL certificate for DB connection (if needed) e.g. with a registry look-up. Inheritor will not need to call base method.
        /// </summary>
        /// <param name="connection">The DB connection.</param>
        protected virtual void SetSslCertificate(DbConnection connection)
        {

        }

        /// <summary>
        /// Closes a connection to the data source.
        /// </summary>
        public override void CloseConnection()
        {
            // Errors during cleanup are only logged; Command and Connection still end up null
            // unless the dispose itself throws.
            try {
                if (Command != null) {
                    Command.Cancel();
                    Command.Dispose();
                }
                Command = null;

                if (Connection != null) {
                    if (Connection.State != ConnectionState.Closed) {
                        Connection.Close();
                    }
                    Connection.Dispose();
                }
                Connection = null;
            }
            catch (Exception e) {
                Logger.Debug("Unexpected exception closing connection", e);
            }
        }

        /// <summary>
        /// Queries the data source for a data in given LayerBlock and rendering hint attributes and filter and returns a CacheData object for <see cref="TileData"/>.
        /// </summary>
        /// <param name="block">A LayerBlock describing the area to be covered by data.</param>
        /// <param name="attributes">A list of possible rendering hints.</param>
        /// <param name="maxFeatureCount">Maximum number of features queried from data source.</param>
        /// <param name="filter">An instance of FilterFactory which is used for fetching features satisfying specific/given XML filter criterias.
        /// Setting each of the properties viz. ElementsToQuery and WhereClause will result in ignoring the correspondingly set property. 
        /// For e.g. the property WhereClause will be ignored if ElementsToQuery property is set with two attribute values wr. to current layer (attributes.. GetCapabilities); otherwise GDAL will report an error thereby returning no features.
        /// </param>
        /// <returns>A CacheData object containing the data for the block.</returns>
        public override CacheData GetData(LayerBlock block, List<LayerAttribute> attributes, int? maxFeatureCount, FilterFactory filter)
        {
            // The flag lives on the shared dialect and shapes the clauses built below, so it is
            // set before any SQL is built.
            Dialect.ConsiderGeographyType = this.GeometryColumnType?.ToLower() == "geography";

            Command.Parameters.Clear();

            // number of attributes can change, therefore
            // layer block could be a new block
            TInfo.SetAttributes(attributes);

            // construct clause list for the where
            var whereClauses = new List<string>();
            if (block != null) {
                whereClauses.Add(Dialect.BoundingBoxClause(block));
            }
            // A null WhereClauseBuilder adds no condition; a null filter is not allowed.
            if (filter.WhereClauseBuilder != null) {
                whereClauses.Add(filter.WhereClauseBuilder.GetSql(Dialect, TInfo, Command));
            }

            // construct query
            string sql = string.Empty;
            if (filter.IsDistinct) {
                sql = Dialect.SelectDistinctClause();
            }
            else {
                sql = Dialect.SelectIdGeometryAndBBoxClause();
            }
            sql += Dialect.SelectAttributesClause();

            sql += Dialect.FromClause();
            sql += Dialect.WhereClause(whereClauses);

            // int.MaxValue is read as "no limit", so no limit clause is added.
            if (maxFeatureCount.HasValue && maxFeatureCount.Value != int.MaxValue) {
                sql = Dialect.ApplyLimitClause(sql, maxFeatureCount.Value);
            }

            Command.CommandText = sql;
            CacheData cacheData = null;
            try {
                using (var reader = Command.ExecuteReader()) {
                    var isSQLServerGeography = Dialect.GetType() == typeof(MSSQLDialect) && Dialect.ConsiderGeographyType;
                    // Row output includes ids and geometry unless the query is distinct.
                    cacheData = this.WFSTranslator.ConvertToCacheData(new SFSDataSetDatabase(reader, SFSDataItemCreator, isSQLServerGeography), block, !filter.IsDistinct, isSQLServerGeography);
                    reader.Dispose();
                    reader.Close();
                }
                return cacheData;
            }
            catch (DbException e) {
                throw new SFSDbException(Command, e);
            }
        }

        /// <summary>
        /// Queries the data source for features in given LayerBlock and returns true if block contains features, othervise falsle.
        /// </summary>
        /// <param name="block">A LayerBlock describing the area to be queried.</param>
        /// <returns>'True' if any features exist in the block, 'False' otherwise.</returns>
        /// <exception cref="System.ArgumentNullException">block;null</exception>
        /// <exception cref="SFSDbException">Throws if error querying a database. Inner Exception - the actual Database exception.</exception>
        public override bool IsExistsData(LayerBlock block)
        {
            if (block == null) {
                throw new ArgumentNullException("block");
            }
           
            Command.CommandText = Dialect.GetIsExistsQuery(block);
            Command.Parameters.Clear();
         
            try
            {
                // A null scalar would throw NullReferenceException, not SFSDbException.
                return Command.ExecuteScalar().ToString() != "0";
            }
            catch (DbException e)
            {
                throw new SFSDbException(Command, e);
            }
        }

        #endregion

        /// <summary>
        /// Determines if current layer can be used in connected-to-remote-wfs-server configuration. Additionaly returns a fail reason.
        /// </summary>
        /// <param name="failReason">Reason why component is currently not able to be connected.</param>
        /// <returns>True</returns>
        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;

            return true;
        }

        /// <summary>
        /// Adds a parameter to be added into current command. Use in paremetrized queries. 
        /// </summary>
        /// <param name="name">The name of the parameter to be added.</param>
        /// <param name="value">The value of the parameter to be added.</param>
        protected DbParameter AddParameter(string name, object value)
        {
            var prm = Command.CreateParameter();
            prm.ParameterName = name;
            prm.Value = value;

            Command.Parameters.Add(prm);
            return prm;
        }

        /// <summary>
        /// Creates an instance of default implmentation of abstrac <see cref="SFSDataItem"/>.
        /// </summary>
        /// <param name="reader">The DB reader to use as a backing store for creating an item.</param>
        /// <returns></returns>
        /// Allows e.g. DB adapter other than DatabaseBase to create different implementations of <see cref="SFSDataItem"/>. Inheritors using this should only overriding this to return an SFSDataItem instance from the reader.
        protected virtual SFSDataItem SFSDataItemCreator(DbDataReader reader)
        {
            return new SFSDataItemDatabase(reader);
        }


        public string GetGeomColumnName() => TInfo.GeomColumn;

    }
}
