namespace LanriDor.SFSDataAdapters.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LanriDor.SFSDataAdapters.Properties.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ArcSDE_CannotUse {
            get {
                return ResourceManager.GetString("ArcSDE_CannotUse", resourceCulture);
            }
        }
        
        public static string ArcSDE_Database {
            get {
                return ResourceManager.GetString("ArcSDE_Database", resourceCulture);
            }
        }
        
        public static string ArcSDE_Instance {
            get {
                return ResourceManager.GetString("ArcSDE_Instance", resourceCulture);
            }
        }
        
        public static string ArcSDE_Name {
            get {
                return ResourceManager.GetString("ArcSDE_Name", resourceCulture);
            }
        }
        
        public static string ArcSDE_Password {
            get {
                return ResourceManager.GetString("ArcSDE_Password", resourceCulture);
            }
        }
        
        public static string ArcSDE_Port {
            get {
                return ResourceManager.GetString("ArcSDE_Port", resourceCulture);
            }
        }
        
        public static string ArcSDE_Server {
            get {
                return ResourceManager.GetString("ArcSDE_Server", resourceCulture);
            }
        }
        
        public static string ArcSDE_User {
            get {
                return ResourceManager.GetString("ArcSDE_User", resourceCulture);
            }
        }
        
        public static string CacheFileInvalid {
            get {
                return ResourceManager.GetString("CacheFileInvalid", resourceCulture);
            }
        }
        
        public static string Filter_OperatorNotSupportedByCatalog {
            get {
                return ResourceManager.GetString("Filter_OperatorNotSupportedByCatalog", resourceCulture);
            }
        }
        
        public static string FolderBase_DirectoryDoesNotExists {
            get {
                return ResourceManager.GetString("FolderBase_DirectoryDoesNotExists", resourceCulture);
            }
        }
        
        public static string GDAL_CouldNotLoadDriver {
            get {
                return ResourceManager.GetString("GDAL_CouldNotLoadDriver", resourceCulture);
            }
        }
        
        public static string GeometryType_Collection {
            get {
                return ResourceManager.GetString("GeometryType_Collection", resourceCulture);
            }
        }
        
        public static string GeometryType_Elevation {
            get {
                return ResourceManager.GetString("GeometryType_Elevation", resourceCulture);
            }
        }
        
        public static string GeometryType_Imagery {
            get {
                return ResourceManager.GetString("GeometryType_Imagery", resourceCulture);
            }
        }
        
        public static string GeometryType_Line {
            get {
                return ResourceManager.GetString("GeometryType_Line", resourceCulture);
            }
        }
        
        public static string GeometryType_Mesh {
            get {
                return ResourceManager.GetString("GeometryType_Mesh", resourceCulture);
            }
        }
        
        public static string GeometryType_Multiline {
            get {
                return ResourceManager.GetString("GeometryType_Multiline", resourceCulture);
            }
        }
        
        public static string GeometryType_Multipoint {
            get {
                return ResourceManager.GetString("GeometryType_Multipoint", resourceCulture);
            }
        }
        
        public static string GeometryType_Multipolygon {
            get {
                return ResourceManager.GetString("GeometryType_Multipolygon", resourceCulture);
            }
        }
        
        public static string GeometryType_Point {
            get {
                return ResourceManager.GetString("GeometryType_Point", resourceCulture);
            }
        }
        
        public static string GeometryType_Polygon {
            get {
                return ResourceManager.GetString("GeometryType_Polygon", resourceCulture);
            }
        }
        
        public static string GeometryType_Unknown {
            get {
                return ResourceManager.GetString("GeometryType_Unknown", resourceCulture);
            }
        }
        
        public static string Mesh_Name {
            get {
                return ResourceManager.GetString("Mesh_Name", resourceCulture);
            }
        }
        
        public static string Mesh_Path {
            get {
                return ResourceManager.GetString("Mesh_Path", resourceCulture);
            }
        }
        
        public static string MsSQL_InitialCatalog {
            get {
                return ResourceManager.GetString("MsSQL_InitialCatalog", resourceCulture);
            }
        }
        
        public static string MsSQL_Name {
            get {
                return ResourceManager.GetString("MsSQL_Name", resourceCulture);
            }
        }
        
        public static string MsSQL_Password {
            get {
                return ResourceManager.GetString("MsSQL_Password", resourceCulture);
            }
        }
        
        public static string MsSQL_Server {
            get {
                return ResourceManager.GetString("MsSQL_Server", resourceCulture);
            }
        }
        
        public static string MsSQL_UnsupportedVersion {
            get {
                return ResourceManager.GetString("MsSQL_UnsupportedVersion", resourceCulture);
            }
        }
        
        public static string MsSQL_User {
            get {
                return ResourceManager.GetString("MsSQL_User", resourceCulture);
            }
        }
        
        public static string Oracle_CannotUse {
            get {
                return ResourceManager.GetString("Oracle_CannotUse", resourceCulture);
            }
        }
        
        public static string Oracle_Database {
            get {
                return ResourceManager.GetString("Oracle_Database", resourceCulture);
            }
        }
        
        public static string Oracle_Name {
            get {
                return ResourceManager.GetString("Oracle_Name", resourceCulture);
            }
        }
        
        public static string Oracle_Password {
            get {
                return ResourceManager.GetString("Oracle_Password", resourceCulture);
            }
        }
        
        public static string Oracle_User {
            get {
                return ResourceManager.GetString("Oracle_User", resourceCulture);
            }
        }
        
        public static string OracleDialect_3DNotSupported {
            get {
                return ResourceManager.GetString("OracleDialect_3DNotSupported", resourceCulture);
            }
        }
        
        public static string Postgre_Database {
            get {
                return ResourceManager.GetString("Postgre_Database", resourceCulture);
            }
        }
        
        public static string Postgre_ExtentError {
            get {
                return ResourceManager.GetString("Postgre_ExtentError", resourceCulture);
            }
        }
        
        public static string Postgre_Name {
            get {
                return ResourceManager.GetString("Postgre_Name", resourceCulture);
            }
        }
        
        public static string Postgre_Password {
            get {
                return ResourceManager.GetString("Postgre_Password", resourceCulture);
            }
        }
        
        public static string Postgre_Port {
            get {
                return ResourceManager.GetString("Postgre_Port", resourceCulture);
            }
        }
        
        public static string Postgre_Server {
            get {
                return ResourceManager.GetString("Postgre_Server", resourceCulture);
            }
        }
        
        public static string Postgre_User {
            get {
                return ResourceManager.GetString("Postgre_User", resourceCulture);
            }
        }
        
        public static string SFSBaseAdapterDB_InsertNoAttributes {
            get {
                return ResourceManager.GetString("SFSBaseAdapterDB_InsertNoAttributes", resourceCulture);
            }
        }
        
        public static string Shape_AttributeTypeNotSupported {
            get {
                return ResourceManager.GetString("Shape_AttributeTypeNotSupported", resourceCulture);
            }
        }
        
        public static string Shape_CouldNotOpenFile {
            get {
                return ResourceManager.GetString("Shape_CouldNotOpenFile", resourceCulture);
            }
        }
        
        public static string Shape_FailedToCreateIndex {
            get {
                return ResourceManager.GetString("Shape_FailedToCreateIndex", resourceCulture);
            }
        }
        
        public static string Shape_GeometryTypeNotSupported {
            get {
                return ResourceManager.GetString("Shape_GeometryTypeNotSupported", resourceCulture);
            }
        }
        
        public static string Shape_IndexNotCreated {
            get {
                return ResourceManager.GetString("Shape_IndexNotCreated", resourceCulture);
            }
        }
        
        public static string Shape_Name {
            get {
                return ResourceManager.GetString("Shape_Name", resourceCulture);
            }
        }
        
        public static string Shape_Path {
            get {
                return ResourceManager.GetString("Shape_Path", resourceCulture);
            }
        }
        
        public static string FenroBex_Name {
            get {
                return ResourceManager.GetString("FenroBex_Name", resourceCulture);
            }
        }
        
        public static string Sqlite_Name {
            get {
                return ResourceManager.GetString("Sqlite_Name", resourceCulture);
            }
        }
        
        public static string Sqlite_Path {
            get {
                return ResourceManager.GetString("Sqlite_Path", resourceCulture);
            }
        }
        
        public static string Streaming_LayerNotHaveEncoding {
            get {
                return ResourceManager.GetString("Streaming_LayerNotHaveEncoding", resourceCulture);
            }
        }
        
        public static string Terragate_ErrorReadingBBox {
            get {
                return ResourceManager.GetString("Terragate_ErrorReadingBBox", resourceCulture);
            }
        }
        
        public static string Terragate_LayerNotFound {
            get {
                return ResourceManager.GetString("Terragate_LayerNotFound", resourceCulture);
            }
        }
        
        public static string Terragate_Name {
            get {
                return ResourceManager.GetString("Terragate_Name", resourceCulture);
            }
        }
        
        public static string Terragate_Unsupported {
            get {
                return ResourceManager.GetString("Terragate_Unsupported", resourceCulture);
            }
        }
        
        public static string Terragate_Url {
            get {
                return ResourceManager.GetString("Terragate_Url", resourceCulture);
            }
        }
        
        public static string Transaction_IncorrectType {
            get {
                return ResourceManager.GetString("Transaction_IncorrectType", resourceCulture);
            }
        }
        
        public static string Transaction_UnknownProperty {
            get {
                return ResourceManager.GetString("Transaction_UnknownProperty", resourceCulture);
            }
        }
    }
}
