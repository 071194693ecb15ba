namespace FwUpdateTool.Controls
{
    /// <summary>
    /// What AppDialog shows. SingleAction uses only the secondary button; DualAction adds the
    /// primary one, on the right unless PrimaryButtonLeft is set.
    /// </summary>
    internal sealed class CommonDialogRequest
    {
        public CommonDialogPattern Pattern { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Label of the button that closes the dialog with DialogResult.OK.
        /// </summary>
        public string PrimaryButtonText { get; set; }

        /// <summary>
        /// Label of the button that closes the dialog with DialogResult.Cancel.
        /// </summary>
        public string SecondaryButtonText { get; set; }

        public bool PrimaryButtonLeft { get; set; }
    }
}
