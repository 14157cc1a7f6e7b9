namespace CYVITIX.CommonInterfaces
{
    /// <summary>
    /// Results of the tunnel basics' operations; 0 is success. The last two are the HRESULTs of
    /// IO errors that mean the target path cannot be reached.
    /// </summary>
    public enum Result
    {
        Ok = 0,
        NoSuccess = 1,
        InvalidParam = 2,
        Unauthorized = 3,
        UnknownError = 4,
        FailExportCert = 5,
        FailResolveHost = 6,
        InvalidSan = 7,
        OutOfMemoryError = 8,

        /// <summary>ERROR_BAD_NETPATH as HRESULT.</summary>
        PathNotAccessible = unchecked((int)0x80070035),

        /// <summary>ERROR_IO_DEVICE as HRESULT.</summary>
        IoError = unchecked((int)0x8007045D)
    }
}
