// Stand-in for LethalCompanyInputUtils: a class of [InputAction] properties gets an action for
// each, named as the attribute says and bound to its default key.
using System;
using System.Reflection;
using BepInEx;
using LethalCompanyInputUtils.BindingPathEnums;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.0.0")]
    public class InputUtilsPlugin : BaseUnityPlugin { }
}

namespace LethalCompanyInputUtils.BindingPathEnums
{
    /// <summary>Each key's name is its control path name, lower-cased.</summary>
    public enum KeyboardControl { C, Enter, Q }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public string KbmPath { get; }
        public string Name { get; set; }
        public InputActionAttribute(KeyboardControl kbmPath) => KbmPath = "<Keyboard>/" + kbmPath.ToString().ToLowerInvariant();
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (PropertyInfo property in GetType().GetProperties())
                if (property.GetCustomAttribute<InputActionAttribute>() is InputActionAttribute attribute)
                    property.SetValue(this, new InputAction(attribute.Name ?? property.Name, attribute.KbmPath));
        }
    }
}
