/*
 * Declares the notebook key bindings through LethalCompanyInputUtils, with Q to exit, Enter to
 * submit and C to clear by default. Static accessors read them from the shared instance that the
 * plugin creates in Awake.
 */
using LethalCompanyInputUtils.Api;
using LethalCompanyInputUtils.BindingPathEnums;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;

namespace BaldiPlus {
public class BaldiInput : LcInputActions {
    public static BaldiInput Instance;

    [InputAction(KeyboardControl.Q, Name = "Notebook - Exit")]
    public InputAction keybind_nb_exit { get; set; }

    [InputAction(KeyboardControl.Enter, Name = "Notebook - Enter")]
    public InputAction keybind_nb_enter { get; set; }

    [InputAction(KeyboardControl.C, Name = "Notebook - Clear")]
    public InputAction keybind_nb_clear { get; set; }
}
internal static class InputUtilsCompat
{
    /// <summary>
    /// True when the input library is present among the loaded plugins.
    /// </summary>
    internal static bool Enabled => Chainloader.PluginInfos.ContainsKey("com.rune580.LethalCompanyInputUtils");

    /// <summary>
    /// These read through BaldiInput.Instance, so they are usable only after the plugin's Awake has
    /// set it.
    /// </summary>
    internal static InputAction input_nb_exit => BaldiInput.Instance.keybind_nb_exit;
    internal static InputAction input_nb_enter => BaldiInput.Instance.keybind_nb_enter;
    internal static InputAction input_nb_clear => BaldiInput.Instance.keybind_nb_clear;
}
}
