/*
 * The phone's document picker: when the app asks for a file (CrossFilePicker.Current.PickFile),
 * the picker waits; `pick FILE` chooses that file and hands the app a content URI that names it,
 * as Android's document picker does. A new question sends the earlier one back with no file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AndroidX.Core.Content;
using Plugin.FilePicker;

namespace Device
{
    public sealed partial class Phone
    {
        const string Documents = "com.android.externalstorage.documents";

        TaskCompletionSource<string> askedForFile;

        static Phone()
        {
            CrossFilePicker.FileChooser = types => Current?.AskForFile() ?? Task.FromResult<string>(null);
        }

        /// <summary>Opens the picker: the file's URI once the user picks one, null when the question is dropped.</summary>
        Task<string> AskForFile()
        {
            askedForFile?.TrySetResult(null);
            askedForFile = new TaskCompletionSource<string>();
            Note("files: the app asks for a file");
            return askedForFile.Task;
        }

        /// <summary>Picks the file at path in the picker that the app opened; its URI goes to the app.</summary>
        public void Pick(string path)
        {
            var file = Path.GetFullPath(path);
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("No file " + file + ".", file);
            }
            Do(() =>
            {
                var asked = askedForFile ?? throw new InvalidOperationException("No app waits for a file.");
                askedForFile = null;
                Note("files: picked " + Path.GetFileName(file));
                asked.SetResult(FileProvider.GetUriForFile(Android.App.Application.Context, Documents, new Java.IO.File(file)).ToString());
            });
        }
    }
}
