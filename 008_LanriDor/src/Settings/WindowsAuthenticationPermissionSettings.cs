/*
 * Serializable allow and deny role strings for Windows authentication, keyed by service or layer
 * name. The constructor seeds default service rules: admin goes to administrators, the read and
 * write services go to users, and wmsread denies the wfs role. The layer rules start empty.
 */
using System;
using LanriDor.SFSDataAdapters;

namespace LanriDor.Settings
{
    [Serializable]
    public class WindowsAuthenticationPermissionSettings
    {
        public WindowsAuthenticationPermissionSettings()
        {
            ServiceAllowRoles = new SerializableStringDictionary<string>();
            ServiceDenyRoles = new SerializableStringDictionary<string>();
            LayerAllowRoles = new SerializableStringDictionary<string>();
            LayerDenyRoles = new SerializableStringDictionary<string>();
            // Each value is a string of role names, each followed by a semicolon, e.g. "users;"
            // names the single role users.
            ServiceAllowRoles["admin"]="administrators;";
            ServiceAllowRoles["wfsread"] = "users;";
            ServiceAllowRoles["wfswrite"] = "users;";
            ServiceAllowRoles["wmsread"] = "users;";
            ServiceAllowRoles["cswread"] = "users;";
            ServiceAllowRoles["3dmlread"] = "users;";
            ServiceDenyRoles["wmsread"] = "wfs;";
        }
        public SerializableStringDictionary<string> ServiceAllowRoles { get; set; }
        public SerializableStringDictionary<string> ServiceDenyRoles { get; set; }
        public SerializableStringDictionary<string> LayerAllowRoles { get; set; }
        public SerializableStringDictionary<string> LayerDenyRoles { get; set; }
    }
}
