/*
 * Codes and messages for configuration warnings, and the exception thrown for configuration
 * errors.
 */
namespace SpecSync.Configuration;

public enum ConfigurationWarningCode
{
    DeprecatedDiagCategoriesOption,
    DeprecatedTagFilterOption,
    DEPRECATED_TEST_RESULT_FILE_ALIAS,
    DEPRECATED_TEST_RESULT_FILE_FORMAT_ALIAS,
    DEPRECATED_RUN_ATTACHED_FILE_ALIAS,
    DEPRECATED_TEST_PLAN_ID,
    DEPRECATED_BUILD_ID
}

public record ConfigurationWarning(ConfigurationWarningCode Code, string Message);

public class SpecSyncConfigurationException : SpecSyncException
{
    public SpecSyncConfigurationException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
