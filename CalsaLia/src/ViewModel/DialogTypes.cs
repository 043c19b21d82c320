namespace CalsaLia.ViewModel
{
    #region Dialog types

    /// <summary>
    /// The questions the confirm dialog asks (CommonUtils.ShowConfimDialog).
    /// </summary>
    public enum ConfirmDialogType
    {
        REBOOT_SFB,
        NEED_REBOOT_CONFIRM,
        FACTORY_RESET,
        /// <summary>
        /// Asked by OOBViewModel's PopNamingRuleDialog command.
        /// </summary>
        DEVICE_NAMING_RULE
    }

    /// <summary>
    /// The jobs the processing dialog waits for (CommonUtils.ShowProcessingDialog).
    /// </summary>
    public enum ProcessingDialogType
    {
        AudioDiagnosticRecording,
        AudioDiagnosticPackaging
    }

    #endregion
}
