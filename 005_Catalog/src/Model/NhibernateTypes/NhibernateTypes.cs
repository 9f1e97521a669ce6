using System;
using System.Collections.Generic;
using NHibernate.Type;
using System.Data.Common;
using NHibernate.SqlTypes;
using NHibernate;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Xml.Serialization;
using NHibernate.Engine;
using NHibernate.UserTypes;
using NHibernate.Dialect;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace Catalog.Model.NhibernateTypes
{
    #region NHibernate functions

    /// <summary>
    /// non-threadsafe on the assumption that there won't be concurrent calls to NHibernate for this
    /// </summary>
    internal class MsSql2005DialectForCatalog : MsSql2005Dialect
    {
        public MsSql2005DialectForCatalog()
            : base()
        {
            // Style 120 formats the date as yyyy-mm-dd hh:mi:ss, so queries using dateToString
            // give the same text as on Oracle.
            this.RegisterFunction("dateToString", new SQLFunctionTemplate(
                NHibernateUtil.String, "convert(nvarchar,?1,120)"));
        }
    }

    /// <summary>
    /// non-threadsafe on the assumption that there won't be concurrent calls to NHibernate for this
    /// </summary>
    internal class Oracle10gDialectForCatalog : Oracle10gDialect
    {
        public Oracle10gDialectForCatalog() : base()
        {
            // This pattern gives the same text as SQL Server style 120, e.g. 2020-01-31 13:05:09,
            // so dateToString compares alike on both databases.
            this.RegisterFunction("dateToString", new SQLFunctionTemplate(
                NHibernateUtil.String,
                "TO_CHAR(?1,'YYYY-MM-DD HH24:MI:SS')"));
        }
    }

    /// <summary>
    /// non-threadsafe on the assumption that there won't be concurrent calls to NHibernate for this
    /// </summary>
    internal class MsSqlCeDialectForCatalog : MsSqlCeDialect
    {
        public MsSqlCeDialectForCatalog() : base()
        {
            // This database has no concat function, so the arguments are joined with + inside
            // brackets, e.g. concat(a,b,c) becomes (a+b+c).
            this.RegisterFunction("concat", new VarArgsSQLFunction(
                NHibernateUtil.String, "(", "+", ")"
            ));
            this.RegisterFunction("dateToString", new SQLFunctionTemplate(
                NHibernateUtil.String, "convert(nvarchar,?1,120)"));
        }
    }


    [Obsolete("Remove in a few builds")]
    internal class SqlServerCeDriverForCatalog : NHibernate.Driver.SqlServerCeDriver
    {
        private PropertyInfo dbParamSqlDbTypeProperty;

        /// <summary>
        /// non-threadsafe on the assumption that there won't be concurrent calls to NHibernate for this
        /// </summary>
        public override void Configure(IDictionary<string, string> settings)
        {
            base.Configure(settings);

            using(IDbCommand cmd = CreateCommand())
            {
                IDbDataParameter param = cmd.CreateParameter();
                // The SqlDbType property is found once here by reflection and reused for every
                // parameter instead of being looked up each time.
                this.dbParamSqlDbTypeProperty = param.GetType().GetProperty("SqlDbType");
            }
        }
        private void AdjustDbParamTypeForLargeObjects(IDbDataParameter dbParam, SqlType sqlType)
        {
            if (sqlType is BinarySqlType) /* no NVARBINARY(MAX) for SQLCE, so use image */
                dbParamSqlDbTypeProperty.SetValue(dbParam, SqlDbType.Image, null);
            else if (sqlType is StringSqlType && sqlType.LengthDefined && sqlType.Length > 4000)
                /* no NVARCHAR(MAX) for SQLCE, so use ntext...generally used for character encodings switching NHibernate nvarcharclob type */
                dbParamSqlDbTypeProperty.SetValue(dbParam, SqlDbType.NText, null);
        }
    }
    #endregion



    /// <summary>
    /// Stores a property as its JSON text in one text column (settings values, data adapter lists
    /// and dictionaries).
    /// </summary>
    [Serializable]
    public class JsonType<T> : IUserType
    {
        public SqlType[] SqlTypes => new[] { new StringClobSqlType() };

        public Type ReturnedType => typeof(T);

        public bool IsMutable => true;

        public new bool Equals(object x, object y) => JsonConvert.SerializeObject(x) == JsonConvert.SerializeObject(y);

        public int GetHashCode(object x) => x == null ? 0 : JsonConvert.SerializeObject(x).GetHashCode();

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            var text = NHibernateUtil.StringClob.NullSafeGet(rs, names[0], session) as string;
            return string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<T>(text);
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            NHibernateUtil.StringClob.NullSafeSet(cmd, value == null ? null : JsonConvert.SerializeObject(value), index, session);
        }

        public object DeepCopy(object value) => value == null ? null : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

        public object Replace(object original, object target, object owner) => DeepCopy(original);

        public object Assemble(object cached, object owner) => DeepCopy(cached);

        public object Disassemble(object value) => DeepCopy(value);
    }

    /// <summary>
    /// Stores a date as its text "yyyy-MM-dd HH:mm:ss" in a text column, where the catalog's own SQL
    /// reads the date as text (FileRepository.ModifiedAt, cut with SUBSTR by the upload statistics).
    /// </summary>
    [Serializable]
    public class DateTimeTextType : IUserType
    {
        public SqlType[] SqlTypes => new[] { new StringSqlType() };

        public Type ReturnedType => typeof(DateTime);

        public bool IsMutable => false;

        public new bool Equals(object x, object y) => object.Equals(x, y);

        public int GetHashCode(object x) => x?.GetHashCode() ?? 0;

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            var value = rs[names[0]];
            return value is DateTime date ? date : value is string text && text.Length > 0 ? DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : default(DateTime);
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            NHibernateUtil.String.NullSafeSet(cmd, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), index, session);
        }

        public object DeepCopy(object value) => value;

        public object Replace(object original, object target, object owner) => original;

        public object Assemble(object cached, object owner) => cached;

        public object Disassemble(object value) => value;
    }
}
