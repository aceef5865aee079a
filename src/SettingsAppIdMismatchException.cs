/*
 * Exception for settings data whose read app id differs from the expected one, keeping both
 * numbers in public fields and in the message. The parameterless constructor leaves both fields at
 * 0, while the others build the message with getErrorMessage, one of them also wrapping an inner
 * exception.
 */
using System;

#nullable disable
[Serializable]
public class SettingsAppIdMismatchException : Exception
{
    public int settingsAppId;
    public int expectedAppId;

    public SettingsAppIdMismatchException()
    {
    }

    private static string getErrorMessage(int settingsAppId, int expectedAppId)
    {
        // For ids 3 and 5 the message ends "(settings app id: 3; expected 5)".
        return string.Format("Read settings data does not match expected app id (settings app id: {0}; expected {1})", settingsAppId, expectedAppId);
    }

    public SettingsAppIdMismatchException(int settingsAppId, int expectedAppId)
      : base(SettingsAppIdMismatchException.getErrorMessage(settingsAppId, expectedAppId))
    {
        this.settingsAppId = settingsAppId;
        this.expectedAppId = expectedAppId;
    }

    public SettingsAppIdMismatchException(
      int settingsAppId,
      int expectedAppId,
      Exception innerException)
      : base(SettingsAppIdMismatchException.getErrorMessage(settingsAppId, expectedAppId), innerException)
    {
        this.settingsAppId = settingsAppId;
        this.expectedAppId = expectedAppId;
    }
}
