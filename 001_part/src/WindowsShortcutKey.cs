/*
 * Maps keys to callbacks, either through KeyDown on a Windows Forms host form or, when there is no
 * form, through a system-wide hot key registered with WindowsHotKey. RegisterShortcutKey tries the
 * given form first, then the default form passed to the constructor, and only then the hot key
 * path. Each registration is recorded in one shared list. A single KeyDown handler serves every
 * form by scanning that list. UnregisterShortcutKey removes one entry and detaches the handler
 * once its form has no other entries.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public class WindowsShortcutKey
{
    private class ShortcutKeyInfo
    {
        public System.Windows.Forms.Form HostForm;
        public System.Windows.Forms.Keys ShortcutKey;
        public CallbackFunc CbkFunc;
        public bool IsHotKey = false;
    }

    public delegate void CallbackFunc();

    private List<ShortcutKeyInfo> ShortcutKeyList = new List<ShortcutKeyInfo>();
    private WindowsHotKey mHotKey = new WindowsHotKey();
    private Form defaultShortcutKeyHostForm = null;
    /// <summary>
    /// Created once in the parameterless constructor and shared by every host form's KeyDown
    /// subscription.
    /// </summary>
    private KeyEventHandler EventHandler;

    public WindowsShortcutKey(Form ShortcutKeyDefaultHostForm) : this()
    {
        defaultShortcutKeyHostForm = ShortcutKeyDefaultHostForm;
    }


    public WindowsShortcutKey()
    {
        EventHandler = new System.Windows.Forms.KeyEventHandler(CommonKeyDownFunc);
    }

    ~WindowsShortcutKey()
    {
    }

    public void RegisterShortcutKey(System.Windows.Forms.Form ShortcutKeyHost, System.Windows.Forms.Keys ShortcutKey, CallbackFunc CallbackFunction)
    {
        ShortcutKeyInfo UnitData = null;

        if (ShortcutKeyHost != null)
        {
            // KeyPreview lets the form see key presses before the focused control does, so
            // shortcuts fire whichever control has focus.
            ShortcutKeyHost.KeyPreview = true;
            UnitData = new ShortcutKeyInfo();
            // Removing before adding leaves one subscription per form after repeated
            // registrations, so CommonKeyDownFunc runs once per key press.
            ShortcutKeyHost.KeyDown -= EventHandler;
            ShortcutKeyHost.KeyDown += EventHandler;
            ShortcutKeyHost.ResumeLayout(false);

            UnitData.HostForm = ShortcutKeyHost;
            UnitData.ShortcutKey = ShortcutKey;
            UnitData.CbkFunc = CallbackFunction;
            ShortcutKeyList.Add(UnitData);
        }
        else
        {
            if (defaultShortcutKeyHostForm != null)
            {
                defaultShortcutKeyHostForm.KeyPreview = true;
                UnitData = new ShortcutKeyInfo();
                defaultShortcutKeyHostForm.KeyDown -= EventHandler;
                defaultShortcutKeyHostForm.KeyDown += EventHandler;

                UnitData.HostForm = defaultShortcutKeyHostForm;
                UnitData.ShortcutKey = ShortcutKey;
                UnitData.CbkFunc = CallbackFunction;
                ShortcutKeyList.Add(UnitData);
            }
            else
            {
                // A hot key entry keeps no form or callback, since the callback lives in the
                // lambda held by WindowsHotKey; if RegHotKey returns false, nothing is recorded.
                if (mHotKey.RegHotKey(ShortcutKey, () => { CallbackFunction.Invoke(); }))
                {
                    UnitData = new ShortcutKeyInfo();
                    UnitData.ShortcutKey = ShortcutKey;
                    UnitData.IsHotKey = true;
                    ShortcutKeyList.Add(UnitData);
                }
            }
        }
    }

    public void UnregisterShortcutKey(System.Windows.Forms.Keys Key)
    {
        UnregisterShortcutKey(null, Key);
    }

    public void UnregisterShortcutKey(System.Windows.Forms.Form ShortcutKeyHost, System.Windows.Forms.Keys Key)
    {
        ShortcutKeyInfo k = null;

        foreach (var UnitData in ShortcutKeyList)
        {
            // Only the first entry with a matching key is removed: on the given host form, or on
            // any form when the host form is null.
            if (Key == UnitData.ShortcutKey && (ShortcutKeyHost == null || ShortcutKeyHost == UnitData.HostForm))
            {
                if (UnitData.IsHotKey)
                {
                    mHotKey.UnregHotKey(Key);
                }
                else if (!ShortcutKeyList.Exists(o => o != UnitData && o.HostForm == UnitData.HostForm))
                {
                    // The handler stays attached while any other entry still uses this form, so
                    // that form's remaining shortcuts keep working.
                    UnitData.HostForm.KeyDown -= EventHandler;
                }

                k = UnitData;
                break;
            }
        }

        if (k != null)
        {
            // Removal waits until after the loop because changing a List during foreach throws
            // InvalidOperationException.
            ShortcutKeyList.Remove(k);
        }
    }

    private void CommonKeyDownFunc(object sender, KeyEventArgs e)
    {
        foreach (var UnitData in ShortcutKeyList)
        {
            // KeyData carries modifier flags, so an entry for Keys.Control | Keys.S fires only
            // while Ctrl is held. Hot key entries have no form and are skipped. If the same key is
            // registered twice on one form, only the first entry's callback runs.
            if (UnitData.HostForm != null && UnitData.HostForm.Equals(sender) && UnitData.ShortcutKey.Equals(e.KeyData))
            {
                UnitData.CbkFunc.Invoke();
                break;
            }
        }
    }
}
