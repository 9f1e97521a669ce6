/*
 * A marker attribute for settings properties; IsGlobal is true unless a usage sets it to false.
 */
using System;

namespace LanriDor.Settings
{
    public class SettingsSGAttribute : Attribute
    {
        public bool IsGlobal = true;
    }
}
