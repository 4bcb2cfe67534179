namespace MelviRix.Device
{
    public enum LoginErrorCode
    {
        SUCCESS,
        LOGIN_FAILED,   // the device refused the user
        NO_RESPONSE     // the exchange with the device failed
    }

    public enum ReadDataError
    {
        NO_ERROR,
        CONFIG_CHANGED,
        FAIL_GET_VALIDDATRANGE,
        FAIL_FSTATEX,
        FAIL_PARSE_DATA,
        TIME_CHANGED,
        CH_NUM_DIFFER
    }
}
