using System;
using UnityEngine;
using UnityEngine.Events;

namespace Clans.UI
{
    // The centred message box with Ok/Cancel, optionally with a text field for
    // the player to fill in.
    //
    // It is added last under the shared window so it paints above the page, and
    // held as a child of that window so closing the window closes it.
    internal static class ConfirmDialog
    {
        /// <summary>
        /// Only one dialog exists at a time; a new Show destroys the old one first.
        /// </summary>
        private static GameObject open;

        internal static bool IsOpen => open != null;

        internal static void Ask(Transform parent, string title, string body, Action onOk)
        {
            // A plain question passes a null input, which hides the text field.
            Show(parent, title, body, null, 0, false, (_) => onOk?.Invoke());
        }

        internal static void Prompt(Transform parent, string title, string body, string initial, int characterLimit, bool numbersOnly, Action<string> onOk)
        {
            // Null is turned into an empty string so a prompt always shows its field.
            Show(parent, title, body, initial ?? "", characterLimit, numbersOnly, onOk);
        }

        internal static void Close()
        {
            // Destroy takes effect at the end of the frame, so IsOpen is cleared here rather than
            // when the object goes.
            if (open != null) UnityEngine.Object.Destroy(open);
            open = null;
        }

        private static void Show(Transform parent, string title, string body, string input, int characterLimit, bool numbersOnly, Action<string> onOk)
        {
            Close();

            GameObject prefab = ClansAssets.Prefab("Clans_UI_Confirm");
            // Without the prefab or a parent no dialog appears and onOk is never called.
            if (prefab == null || parent == null) return;

            open = UnityEngine.Object.Instantiate(prefab, parent, false);
            open.transform.SetAsLastSibling();
            ClansStyle.Apply(open);

            Transform root = open.transform;

            UiBind.SetText(root, "Overlay/Panel/Title", UiBind.Loc(title));
            UiBind.SetText(root, "Overlay/Panel/Body", UiBind.Loc(body));

            TMPro.TMP_InputField field = UiBind.Get<TMPro.TMP_InputField>(root, "Overlay/Panel/Input");
            if (field != null)
            {
                field.gameObject.SetActive(input != null);
                if (input != null)
                {
                    field.text = input;
                    field.characterLimit = characterLimit;
                    field.contentType = numbersOnly
                        ? TMPro.TMP_InputField.ContentType.IntegerNumber
                        : TMPro.TMP_InputField.ContentType.Standard;
                    // Focuses the field at once, which also makes the window's IsTyping hold off
                    // the hotkeys.
                    field.ActivateInputField();
                }
            }

            UiBind.OnClick(root, "Overlay/Panel/Buttons/Ok", () =>
            {
                // Read before Close, since the field is destroyed with the dialog.
                string value = field != null ? field.text : "";
                Close();  // Before the action, which may open another dialog of its own.
                onOk?.Invoke(value);
            });
            UiBind.OnClick(root, "Overlay/Panel/Buttons/Cancel", Close);
        }
    }
}
