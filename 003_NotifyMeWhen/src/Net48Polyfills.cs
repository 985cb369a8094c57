namespace NotifyMeWhen;

/// <summary>net48 members the app calls and neither net48 nor the Polyfill package has.</summary>
internal static class Net48Polyfills
{
    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48 has no InitialDirectory: the dialog opens at SelectedPath instead.</summary>
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value;
        }
    }
}
