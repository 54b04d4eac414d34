/*
 * The phone's dialogs for Xamarin.Forms pages: DisplayAlert, DisplayActionSheet and
 * DisplayPromptAsync reach the platform through MessagingCenter; the newest open one is shown
 * with numbered buttons, and the user's tap (or typed text, for a prompt) is its answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Device
{
    /// <summary>
    /// Keeps the alerts, action sheets and prompts that pages send through MessagingCenter in a
    /// locked list, and treats the last one added as the dialog on screen. Render writes that one
    /// with numbered choices, and each choice removes it from the list before setting its result.
    /// Cancel answers it as cancelled; with none open, it cancels a showing Android dialog if that
    /// dialog is cancelable. Dispose drops the three subscriptions.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        readonly List<object> open = new List<object>();

        public Dialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => Add(alert));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) => Add(sheet));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, prompt) => Add(prompt));
        }

        void Add(object dialog)
        {
            lock (open)
            {
                open.Add(dialog);
            }
        }

        object Top
        {
            get
            {
                lock (open)
                {
                    return open.LastOrDefault();
                }
            }
        }

        void Close(object dialog)
        {
            lock (open)
            {
                open.Remove(dialog);
            }
        }

        /// <summary>Writes the newest dialog with its numbered buttons; false when none is open.</summary>
        public bool Render(Screen screen)
        {
            switch (Top)
            {
                case AlertArguments alert:
                    screen.Line("[alert] " + Screen.Clean(alert.Title));
                    screen.Line(Screen.Clean(alert.Message));
                    if (alert.Accept != null)
                    {
                        screen.Line(screen.Number(() => Answer(alert, () => alert.SetResult(true))) + " " + alert.Accept);
                    }
                    screen.Line(screen.Number(() => Answer(alert, () => alert.SetResult(false))) + " " + (alert.Cancel ?? "OK"));
                    return true;
                case ActionSheetArguments sheet:
                    screen.Line("[choose] " + Screen.Clean(sheet.Title));
                    foreach (var button in (sheet.Buttons ?? Enumerable.Empty<string>()).Append(sheet.Destruction).Append(sheet.Cancel).Where(b => b != null))
                    {
                        var choice = button;
                        screen.Line(screen.Number(() => Answer(sheet, () => sheet.SetResult(choice))) + " " + button);
                    }
                    return true;
                case PromptArguments prompt:
                    screen.Line("[prompt] " + Screen.Clean(prompt.Title));
                    screen.Line(Screen.Clean(prompt.Message));
                    screen.Line(screen.Number(null, value => Answer(prompt, () => prompt.SetResult(value))) + " entry (" + (prompt.Placeholder ?? "") + ")"
                        + (string.IsNullOrEmpty(prompt.InitialValue) ? "" : " \"" + prompt.InitialValue + "\""));
                    screen.Line(screen.Number(() => Answer(prompt, () => prompt.SetResult(prompt.InitialValue ?? ""))) + " " + (prompt.Accept ?? "OK"));
                    screen.Line(screen.Number(() => Answer(prompt, () => prompt.SetResult(null))) + " " + (prompt.Cancel ?? "Cancel"));
                    return true;
                default:
                    return false;
            }
        }

        void Answer(object dialog, Action answer)
        {
            Close(dialog);
            answer();
        }

        /// <summary>The back key on a dialog: it closes as cancelled. False when none is open.</summary>
        public bool Cancel()
        {
            switch (Top)
            {
                case AlertArguments alert:
                    Answer(alert, () => alert.SetResult(false));
                    return true;
                case ActionSheetArguments sheet:
                    Answer(sheet, () => sheet.SetResult(sheet.Cancel));
                    return true;
                case PromptArguments prompt:
                    Answer(prompt, () => prompt.SetResult(null));
                    return true;
            }
            if (Android.App.Dialog.Showing is Android.App.Dialog dialog && dialog.IsShowing)
            {
                if (dialog.Cancelable)
                {
                    dialog.Cancel();
                }
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
        }
    }
}
