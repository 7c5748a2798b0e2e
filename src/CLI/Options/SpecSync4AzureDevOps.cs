/*
 * Defines the command-line option classes for the publish-test-results, pull, push, re-link and
 * version verbs, plus the abstract bases SpecSyncOptions and SyncOptions. Many string options
 * default to a bracketed placeholder text that appears in the help output. The matching Get*
 * methods turn that placeholder, and in many cases a blank value, into null so that callers fall
 * back to the config file or to detection, and otherwise trim the value, make it an absolute path
 * or parse it. The publish options also read Azure Pipelines environment variables to tie the test
 * run to a build or release. GetBuildId writes the detected ID back into BuildId, and
 * GetBuildFlavor and GetBuildPlatform call it first, so their results depend on the order of
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using SpecSync.ConsoleUtils;
using SpecSync.Configuration;
using SpecSync.Synchronizer;
using SpecSync.Utils;

namespace SpecSync.CLI.Options
{
    [Verb("publish-test-results", HelpText = "Publish local test results to Azure DevOps server.")]
    public class PublishTestResultsOptions : LocalTestCaseProcessingOptions
    {
        /// <summary>
        /// These placeholder defaults are matched by exact string equality in the Get* methods, so
        /// only the untouched default counts as not given; any other text, including a blank one,
        /// is treated as user input unless the method also checks for whitespace.
        /// </summary>
        public const string USE_FROM_CONFIG_FILE = "[use from config file]";
        public const string USE_FROM_CONFIG_FILE_OR_DETECT = "[use from config file or detect automatically]";
        public const string GET_FROM_TEST_RESULT_FILE = "[get from test result file]";
        public const string NOT_SPECIFIED = "[not specified]";
        public const string ONLY_RESULT_ATTACHED = "[only test result file attached]";
        public const string DETECT_FROM_CURRENT_BUILD = "[detect from current build]";
        public const string SCAN_ALL_PLANS = "[all test plans are scanned through]";


        /// <summary>
        /// CommandLineParser reads this Usage property when it builds the help text, and renders
        /// each Example from the option values set on its instance.
        /// </summary>
        [Usage(ApplicationAlias = "> SpecSync4AzureDevOps")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Publish TRX test result to Azure DevOps", new PublishTestResultsOptions() {
                    TestResult = "test-results.trx"
                });
                yield return new Example("Publish TRX test result to Azure DevOps for a test configuration name", new PublishTestResultsOptions() {
                    TestConfiguration = "Windows 10",
                    TestResult = "test-results.trx"
                });
                yield return new Example("Publish Cucumber Java JUnit XML test result", new PublishTestResultsOptions() {
                    TestResult = "test-results.xml",
                    TestResultFormat = "CucumberJavaJUnitXml"
                });
            }
        }

        /// <summary>
        /// May hold several paths joined by ';'; GetTestResultFiles and GetTestResultSources split
        /// it through SplitSpecifier.
        /// </summary>
        [Option('r', "testResultFile", Required = false, Default = PublishTestResultsOptions.USE_FROM_CONFIG_FILE, HelpText = "The file path of the test result (.trx, .xml or .json) file to publish. Multiple files can be specified, separated by a semicolon (e.g. 'result1.trx;result2.trx').")]
        public string TestResult { get; set; }

        [Option('f', "testResultFileFormat", Required = false, Default = PublishTestResultsOptions.USE_FROM_CONFIG_FILE_OR_DETECT, HelpText = "The file format of the file to publish (use '?' to list possible formats).")]
        public string TestResultFormat { get; set; }

        [Option("attachedFiles", Required = false, Default = PublishTestResultsOptions.ONLY_RESULT_ATTACHED, HelpText = "Semicolon separated list of file paths that should be attached to the test run additionally. (e.g. 'error1.png;error2.log')")]
        public string AttachedFiles { get; set; }

        [Option("runName", Required = false, Default = PublishTestResultsOptions.GET_FROM_TEST_RESULT_FILE, HelpText = "The name of the test run to be created.")]
        public string RunName { get; set; }

        /// <summary>
        /// Returns null for the placeholder, so the config file decides. Otherwise each entry
        /// becomes an absolute path resolved against the current directory at call time; for
        /// example, "a.trx;sub/b.trx" run from /work gives /work/a.trx and /work/sub/b.trx.
        /// </summary>
        public List<string> GetTestResultFiles()
        {
            if (this.TestResult == PublishTestResultsOptions.USE_FROM_CONFIG_FILE)
                return null;

            return SplitSpecifier(this.TestResult, makeFullPath: true).ToList();
        }

        /// <summary>
        /// Unlike GetTestResultFiles, this keeps each entry exactly as typed and pairs it with the
        /// current directory as BaseFolder, so resolving the entry against that folder is left to
        /// whoever consumes the TestResultSource.
        /// </summary>
        public List<TestResultSource> GetTestResultSources()
        {
            if (this.TestResult == PublishTestResultsOptions.USE_FROM_CONFIG_FILE)
                return null;

            var baseFolder = Directory.GetCurrentDirectory();
            return SplitSpecifier(this.TestResult, makeFullPath: false)
                .Select(v => new TestResultSource { Value = v, BaseFolder = baseFolder })
                .ToList();
        }

        /// <summary>
        /// Both the placeholder and a blank value mean automatic detection (null). Any other value,
        /// including '?', is returned untrimmed.
        /// </summary>
        public string GetTestResultFileFormat()
        {
            if (this.TestResultFormat == PublishTestResultsOptions.USE_FROM_CONFIG_FILE_OR_DETECT ||
                string.IsNullOrWhiteSpace(this.TestResultFormat))
                return null;

            return this.TestResultFormat;
        }

        /// <summary>
        /// The placeholder or a blank name gives null, so the run name is taken from the test
        /// result file; otherwise surrounding whitespace is removed.
        /// </summary>
        public string GetRunName()
        {
            if (this.RunName == PublishTestResultsOptions.GET_FROM_TEST_RESULT_FILE ||
                string.IsNullOrWhiteSpace(this.RunName))
                return null;

            return this.RunName.Trim();
        }

        /// <summary>
        /// Maps an unset, empty or whitespace-only variable to null and trims any other value, so
        /// callers only need a null check.
        /// </summary>
        private string GetStringEnvironmentVariable(string name)
        {
            var val = Environment.GetEnvironmentVariable(name);
            return String.IsNullOrWhiteSpace(val) ? null : val.Trim();
        }

        /// <summary>
        /// Int32.TryParse returns false for null, so both a missing variable and non-numeric text
        /// give null rather than an exception.
        /// </summary>
        private int? GetIntEnvironmentVariable(string name)
        {
            var strVal = GetStringEnvironmentVariable(name);
            return Int32.TryParse(strVal, out int intVal) ? (int?)intVal : null;
        }

        /// <summary>
        /// Returns an array rather than a list. Each entry is made absolute against the current
        /// directory, just like the test result files.
        /// </summary>
        public string[] GetAttachedFiles()
        {
            if (this.AttachedFiles == PublishTestResultsOptions.ONLY_RESULT_ATTACHED)
                return null;

            return SplitSpecifier(this.AttachedFiles, makeFullPath: true);
        }

        /// <summary>
        /// The Select is lazy, but ToArray materialises it at once, so Path.GetFullPath resolves
        /// against the working directory as it is when this method runs.
        /// </summary>
        private string[] SplitSpecifier(string specifier, bool makeFullPath = false)
        {
            IEnumerable<string> result = Splitter.Split(specifier, ';');
            if (makeFullPath)
                result = result.Select(Path.GetFullPath);

            return result.ToArray();
        }

        [Option('c', "testConfiguration", Required = false, Default = USE_FROM_CONFIG_FILE, HelpText = "The Azure DevOps test configuration name or ID to publish the results for. For specifying an ID, use '#1234' format.")]
        public string TestConfiguration
        {
            get; set;
        }

        [Option("runComment", Required = false, Default = NOT_SPECIFIED, HelpText = "The comment or description field of the test run to be created.")]
        public string RunComment { get; set; }

        [Option("testResultComment", Required = false, Default = NOT_SPECIFIED, HelpText = "The comment added to the individual test results within the created test run.")]
        public string TestResultComment { get; set; }

        [Option("buildId", Required = false, Default = DETECT_FROM_CURRENT_BUILD, HelpText = "The build ID (e.g. '345') of the build the test result was created for.")]
        public string BuildId { get; set; }

        [Option("buildNumber", Required = false, Default = DETECT_FROM_CURRENT_BUILD, HelpText = "The build number (e.g. '20200119.1') of the build the test result was created for. Should be specified when build ID is not known.")]
        public string BuildNumber { get; set; }

        [Option("buildFlavor", Required = false, Default = DETECT_FROM_CURRENT_BUILD, HelpText = "The build flavor (e.g. 'Debug') of the build the test result was created for. Can only be specified if either '--buildNumber' or '--buildId' is specified.")]
        public string BuildFlavor { get; set; }

        [Option("buildPlatform", Required = false, Default = DETECT_FROM_CURRENT_BUILD, HelpText = "The build flavor (e.g. 'x86') of the build the test result was created for. Can only be specified if either '--buildNumber' or '--buildId' is specified.")]
        public string BuildPlatform { get; set; }

        /// <summary>
        /// When set, GetBuildId and GetReleaseId both return null. This also stops build flavor and
        /// platform detection and the release reference.
        /// </summary>
        [Option("disablePipelineAssociation", Required = false, Default = false, HelpText = "If specified, the published test results will not be associated to the build or release pipeline. This is useful if the Azure DevOps project of the build is different to the project of the Test Cases. See https://links.example/specsync-pipeline-not-found for details.")]
        public bool DisablePipelineAssociation
        {
            get; set;
        }

        [Option("testSuite", Required = false, Default = USE_FROM_CONFIG_FILE, HelpText = "A test suite name or ID to publish the test results to. For specifying an ID, use '#1234' format. (e.g. 'My Suite' or '#1234')")]
        public string TestSuite
        {
            get; set;
        }

        /// <summary>
        /// Used only when --testPlan is left at its default; see GetTestSuite for how it is
        /// normalised.
        /// </summary>
        [Option("testPlanId", Required = false, Default = SCAN_ALL_PLANS, HelpText = "The ID of the test plan to search the test suite in. (e.g. '123'). Obsolete, use '--testPlan' instead.")]
        public string TestPlanId
        {
            get; set;
        }

        [Option("testPlan", Required = false, Default = SCAN_ALL_PLANS, HelpText = "The name or the ID of the test plan to search the test suite in. For specifying an ID, use '#1234' format. (e.g. 'My Plan' or '#1234')")]
        public string TestPlan
        {
            get; set;
        }

        /// <summary>
        /// A value of '#' followed by an integer becomes an Id; for example, "#12" gives Id 12.
        /// Anything else, such as "Windows 10" or "#abc", is used whole as the Name, and it is not
        /// trimmed or checked for blanks.
        /// </summary>
        public TestConfigurationConfiguration GetTestConfiguration()
        {
            if (this.TestConfiguration == PublishTestResultsOptions.USE_FROM_CONFIG_FILE)
                return null;

            if (this.TestConfiguration.StartsWith("#") && Int32.TryParse(this.TestConfiguration.Substring(1), out int id))
                return new TestConfigurationConfiguration() { Id = id };

            return new TestConfigurationConfiguration() { Name = this.TestConfiguration };
        }

        /// <summary>
        /// The placeholder or a blank value gives null; otherwise the comment is trimmed.
        /// GetTestResultComment below follows the same rule.
        /// </summary>
        public string GetRunComment()
        {
            if (this.RunComment == PublishTestResultsOptions.NOT_SPECIFIED ||
                string.IsNullOrWhiteSpace(this.RunComment))
                return null;

            return this.RunComment.Trim();
        }

        public string GetTestResultComment()
        {
            if (this.TestResultComment == PublishTestResultsOptions.NOT_SPECIFIED ||
                string.IsNullOrWhiteSpace(this.TestResultComment))
                return null;

            return this.TestResultComment.Trim();
        }

        /// <summary>
        /// Nothing is detected here despite the placeholder name: the placeholder or a blank value
        /// simply gives null, and the build number is never read from the environment.
        /// </summary>
        public string GetBuildNumber()
        {
            if (this.BuildNumber == PublishTestResultsOptions.DETECT_FROM_CURRENT_BUILD ||
                string.IsNullOrWhiteSpace(this.BuildNumber))
                return null;

            return this.BuildNumber.Trim();
        }

        /// <summary>
        /// Returns the numeric RELEASE_RELEASEID, or null when pipeline association is disabled or
        /// the variable is missing or not an integer. A non-null result is what GetBuildId and
        /// GetReleasePipelineReference treat as "running in a release".
        /// </summary>
        public int? GetReleaseId()
        {
            if (this.DisablePipelineAssociation)
                return null;

            var releaseDefIdStr = GetStringEnvironmentVariable("RELEASE_RELEASEID");
            if (releaseDefIdStr == null)
                return null; /* not release build */

            if (!Int32.TryParse(releaseDefIdStr, out int buildId))
                return null;

            return buildId;
        }

        /// <summary>
        /// Detection path: reads BUILD_BUILDID, and gives null when it is missing, when a release
        /// ID exists (the release reference is used instead), or when it is not numeric, printing
        /// the optional warning in that case. For example, BUILD_BUILDID="345" with no release ID
        /// stores "345" in BuildId and returns 345. An explicit value is parsed directly.
        /// </summary>
        public int? GetBuildId(bool showWarning = true)
        {
            if (this.DisablePipelineAssociation)
                return null;

            if (this.BuildId == PublishTestResultsOptions.DETECT_FROM_CURRENT_BUILD)
            {
                var buildIdStr = GetStringEnvironmentVariable("BUILD_BUILDID");
                if (buildIdStr == null)
                    return null;

                if (GetReleaseId() != null) {
                    return null; /* this is a release build; the Azure DevOps pipeline is detected in a separate way */
                }
                if (!Int32.TryParse(buildIdStr, out int buildId))
                {
                    if (showWarning)
                        Console.WriteLine($"Warning: The content of the BUILD_BUILDID environment variable ('{buildIdStr}') is not an Azure DevOps build ID. To associate the created Test Run with a build, try specifying the --buildId or the --buildNumber parameter explicitly. See https://links.example/specsync-build for details. To hide this warning, use '--buildId \" \"'.");

                    return null;
                }

                // Writing the detected text back into BuildId means later calls skip detection and
                // the warning, and go straight to parsing.
                this.BuildId = buildIdStr;
            }

            // A blank explicit value such as " " turns off build association without an error,
            // which is how the warning text suggests hiding itself.
            if (string.IsNullOrWhiteSpace(this.BuildId))
                return null;

            // An explicit non-numeric ID is a configuration error rather than a silent null,
            // because the user asked for that build.
            if (!Int32.TryParse(this.BuildId, out int id))
                throw new SpecSyncConfigurationException(ConfigErrorCode.INVALID_BUILD_ID, $"Invalid build ID '{this.BuildId}'. Build ID must be a number. Consider specifying '--buildNumber' instead.");

            return id;
        }

        /// <summary>
        /// With the placeholder, the flavor is read from BUILDCONFIGURATION only when a build ID
        /// resolves, checked without the warning. The value read, possibly null, is stored back so
        /// the next call does not detect again. An invalid explicit BuildId makes this throw
        /// through GetBuildId.
        /// </summary>
        public string GetBuildFlavor()
        {
            if (this.BuildFlavor == PublishTestResultsOptions.DETECT_FROM_CURRENT_BUILD)
            {
                // Returning here leaves BuildFlavor at the placeholder, so a later call tries
                // detection again.
                if (GetBuildId(showWarning: false) == null)
                    return null;

                this.BuildFlavor = GetStringEnvironmentVariable("BUILDCONFIGURATION");
            }

            if (string.IsNullOrWhiteSpace(this.BuildFlavor))
                return null;

            return this.BuildFlavor.Trim();
        }

        /// <summary>
        /// Mirrors GetBuildFlavor, using the BUILDPLATFORM variable and storing the result in
        /// BuildPlatform.
        /// </summary>
        public string GetBuildPlatform()
        {
            if (this.BuildPlatform == PublishTestResultsOptions.DETECT_FROM_CURRENT_BUILD)
            {
                if (GetBuildId(showWarning: false) == null)
                    return null;

                this.BuildPlatform = GetStringEnvironmentVariable("BUILDPLATFORM");
            }

            if (string.IsNullOrWhiteSpace(this.BuildPlatform))
                return null;

            return this.BuildPlatform.Trim();
        }

        /// <summary>
        /// The initializer runs in the order written, so GetBuildId runs first with its warning
        /// enabled and caches the ID before the flavor and platform getters call it again silently.
        /// </summary>
        public BuildPipelineReferenceConfiguration GetPipelineReference()
        {
            var result = new BuildPipelineReferenceConfiguration
            {
                BuildId = GetBuildId(),
                BuildNumber = GetBuildNumber(),
                BuildFlavor = GetBuildFlavor(),
                BuildPlatform = GetBuildPlatform()
            };

            // Job, stage, phase and requester details are read from the environment only when the
            // reference reports itself enabled. Each attempt number is null when its variable is
            // missing or not an integer.
            if (result.IsEnabled())
            {
                result.JobName = GetStringEnvironmentVariable("SYSTEM_JOBNAME");
                result.JobAttempt = GetIntEnvironmentVariable("SYSTEM_JOBATTEMPT");
                result.StageName = GetStringEnvironmentVariable("SYSTEM_STAGENAME");
                result.StageAttempt = GetIntEnvironmentVariable("SYSTEM_STAGEATTEMPT");
                result.PhaseName = GetStringEnvironmentVariable("SYSTEM_PHASENAME");
                result.PhaseAttempt = GetIntEnvironmentVariable("SYSTEM_PHASEATTEMPT");
                result.RequestedForId = GetStringEnvironmentVariable("BUILD_REQUESTEDFORID");
            }

            return result;
        }

        /// <summary>
        /// Outside a release, or when association is disabled, this returns an empty instance
        /// rather than null, so callers always get an object.
        /// </summary>
        public ReleasePipelineReferenceConfiguration GetReleasePipelineReference()
        {
            if (this.GetReleaseId() == null)
                return new ReleasePipelineReferenceConfiguration();

            return new ReleasePipelineReferenceConfiguration
            {
                ReleaseUri = GetStringEnvironmentVariable("RELEASE_RELEASEURI"),
                ReleaseEnvironmentUri = GetStringEnvironmentVariable("RELEASE_ENVIRONMENTURI"),
                RequestedForId = GetStringEnvironmentVariable("RELEASE_REQUESTEDFORID")
            };
        }

        /// <summary>
        /// Returns null for the placeholder suite, and then the plan options are ignored as well.
        /// "#1234" sets Id 1234; any other text, including "#x", is used as the Name.
        /// </summary>
        public TestSuiteConfiguration GetTestSuite()
        {
            if (this.TestSuite == PublishTestResultsOptions.USE_FROM_CONFIG_FILE)
                return null;

            var result = new TestSuiteConfiguration();

            if (this.TestSuite.StartsWith("#") && Int32.TryParse(this.TestSuite.Substring(1), out int id))
                result.Id = id;
            else
                result.Name = this.TestSuite;

            // --testPlan takes priority and is passed on as typed, whether it is a name or '#id'.
            // The obsolete --testPlanId is used only when --testPlan is absent. If both are
            // absent, TestPlan stays unset, meaning every plan is searched.
            if (this.TestPlan != PublishTestResultsOptions.SCAN_ALL_PLANS)
                result.TestPlan = this.TestPlan;
            else if (this.TestPlanId != PublishTestResultsOptions.SCAN_ALL_PLANS) {
                // TrimStart removes every leading '#', so both "123" and "#123" are accepted and
                // normalised to "#123". Text that is not an integer throws TEST_PLAN_ID_INVALID.
                if (!Int32.TryParse(this.TestPlanId.TrimStart('#'), out int planId))
                    throw new SpecSyncConfigurationException(ConfigErrorCode.TEST_PLAN_ID_INVALID, $"Invalid Test Plan ID '{this.TestPlanId}'.");

                result.TestPlan = $"#{planId}";
            }

            return result;
        }

        /// <summary>
        /// Always yields an empty sequence, so callers that enumerate it add no custom settings.
        /// </summary>
        public IEnumerable<string> GetCustomConfigSettings()
        {
            // no options now
            return Enumerable.Empty<string>();
        }
    }
}

namespace SpecSync.CLI.Options
{
    [Verb("pull", HelpText = "Pull changes from Azure DevOps server to the local repository. This by default includes creation of new scenarios from unlinked test cases (create) and changing scenarios of linked test cases (change).")]
    public class PullOptions : SyncOptions
    {
        /// <summary>
        /// When true, existing scenarios are left unchanged and only unlinked Test Cases produce
        /// new scenarios.
        /// </summary>
        [Option("createOnly", Required = false, Default = false, HelpText = "If specified, the command will create new scenarios for the unlinked Test Cases only and the existing scenarios will not be modified. This setting automatically enables the 'enableCreatingScenariosForNewTestCases' pull setting.")]
        public bool CreateOnlyMode
        {
            get; set;
        }

        /// <summary>
        /// Returns the flag as parsed, with no extra rules.
        /// </summary>
        public bool GetCreateOnlyMode()
        {
            return this.CreateOnlyMode;
        }
    }
}

namespace SpecSync.CLI.Options
{
    [Verb("push", HelpText = "Push changes of the scenarios on the local repository to the Azure DevOps server. This by default includes linking of new scenarios to new test cases (link) and updating test cases of linked scenarios (update).")]
    public class PushOptions : SyncOptions
    {
        [Usage(ApplicationAlias = "> SpecSync4AzureDevOps")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Synchronize local changes to Azure DevOps ('specsync.json' config file is in the current folder)", new PushOptions());
                yield return new Example("Synchronize local changes to Azure DevOps with custom config file", new PushOptions()
                {
                    ConfigFilePath = Path.Combine("MyProject.Specs","specsync-group-a.json")
                });
                // Shows how build servers are expected to run push: with local feature file
                // changes turned off.
                yield return new Example("Synchronize local changes to Azure DevOps on build server", new PushOptions()
                {
                    ConfigFilePath = "specsync.json",
                    DisableLocalChanges = true
                });
            }
        }

        [Option("linkOnly", Required = false, Default = false, HelpText = "If specified, the command will link new scenarios to new Test Cases only and the existing Test Cases will not be updated.")]
        public bool LinkOnlyMode
        {
            get; set;
        }

        /// <summary>
        /// Returns the flag as parsed; unlike the pull options, there is no obsolete alias to
        /// merge.
        /// </summary>
        public bool GetLinkOnlyMode()
        {
            return this.LinkOnlyMode;
        }
    }
}
namespace SpecSync.CLI.Options
{
    [Verb("re-link", HelpText = "Re-link scenarios (local test cases) to cloned Test Cases in Azure DevOps.")]
    public class ReLinkOptions : ConnectOptions
    {
        /// <summary>
        /// Placeholder defaults for the re-link verb, matched by exact equality in GetCloneOpId and
        /// GetWorkItemClonesFile.
        /// </summary>
        public const string DETECT_FROM_TEST_CASES = "[detect from Test Cases]";
        public const string NO_ADDITIONAL_CLONES = "[no additional Work Item clones provided]";

        [Option("cloneOpId", Required = false, Default = DETECT_FROM_TEST_CASES, HelpText = "The Id (e.g. '11') of the Clone Operation the scenarios should be re-linked for.")]
        public string CloneOpId { get; set; }

        [Option("workItemClonesFile", Required = false, Default = NO_ADDITIONAL_CLONES, HelpText = "A path of a CSV file that contains additional Work Item clones to be processed in link tags. The file must have a 'source' and a 'target' column.")]
        public string WorkItemClonesFile { get; set; }

        /// <summary>
        /// The placeholder or a blank value gives null, so the clone operation is detected from the
        /// Test Cases. Int32.TryParse accepts surrounding whitespace and a sign, so " 11 " gives
        /// 11, while "abc" throws INVALID_CLONE_OP_ID.
        /// </summary>
        public int? GetCloneOpId()
        {
            if (this.CloneOpId == DETECT_FROM_TEST_CASES ||
                string.IsNullOrWhiteSpace(this.CloneOpId))
                return null;

            if (!Int32.TryParse(this.CloneOpId, out int id))
                throw new SpecSyncConfigurationException(ConfigErrorCode.INVALID_CLONE_OP_ID, $"Invalid Clone Operation Id '{this.CloneOpId}'. Clone Operation Id must be a number.");

            return id;
        }

        /// <summary>
        /// Returns null unless a file was given; the path is made absolute against the current
        /// directory.
        /// </summary>
        public string GetWorkItemClonesFile()
        {
            if (this.WorkItemClonesFile == NO_ADDITIONAL_CLONES)
                return null;

            return Path.GetFullPath(this.WorkItemClonesFile);
        }
    }
}

namespace SpecSync.CLI.Options
{
    /// <summary>
    /// Options shared by every verb. The placeholders are private here, so code outside this class
    /// reads these settings only through the Get* methods, which return null for "not given".
    /// </summary>
    public abstract class SpecSyncOptions : ConsoleUtils.ConsoleOptions
    {
        private const string FOLDER_OF_CONFIG_FILE = "[folder of the configuration file]";
        private const string DETECT_CURRENT_FOLDER = "[detect from current folder]";
        private const string SPECSYNC_LIC = "[use from config file or 'specsync.lic']";
        private const string NO_LOG_FILE = "[no log file written]";

        /// <summary>
        /// A positional argument at index 0, so the config path can be given without an option
        /// name.
        /// </summary>
        [Value(0, Required = false, MetaName = "config-file-path", Default = DETECT_CURRENT_FOLDER, HelpText = "The path of the SpecSync for Azure DevOps configuration file, absolute path or relative to the current folder, e.g. 'MyProject.Specs\\specsync4tfs.json'.")]
        public string ConfigFilePath
        {
            get; set;
        }

        [Option("license", Required = false, Default = SPECSYNC_LIC, HelpText = "The path to the license file, can be relative to the project folder.")]
        public string LicenseFilePath
        {
            get; set;
        }

        [Option("baseFolder", Hidden = true, Required = false, Default = FOLDER_OF_CONFIG_FILE, HelpText = "The base folder where SpecSync searches for project, feature and license files by default.")]
        public string BaseFolder
        {
            get; set;
        }

        [Option("disableStats", Required = false, Default = false, HelpText = "If specified, SpecSync will not collect anonymous error diagnostics and statistics.")]
        public bool DisableStats
        {
            get; set;
        }

        [Option("log", Required = false, Default = NO_LOG_FILE, HelpText = "If specified, the output will also be saved to a log file.")]
        public string LogFile
        {
            get; set;
        }

        /// <summary>
        /// With Separator ';', one occurrence such as "a=1;b=2" is split by CommandLineParser into
        /// two entries, and repeated occurrences add more.
        /// </summary>
        [Option("configOverride", Required = false, Separator = ';', HelpText = "Can be used to override configuration file settings. This option can be used multiple times. See https://links.example/specsync-configoverride for details.")]
        public IEnumerable<string> ConfigOverrides
        {
            get; set;
        }

        /// <summary>
        /// Null lets the caller look in the current folder; otherwise the path is made absolute
        /// against the working directory.
        /// </summary>
        public string GetConfigFilePath()
        {
            if (this.ConfigFilePath == DETECT_CURRENT_FOLDER)
                return null;

            return Path.GetFullPath(this.ConfigFilePath);
        }

        public string GetLicensePath()
        {
            if (this.LicenseFilePath == SPECSYNC_LIC)
                return null;

            return Path.GetFullPath(this.LicenseFilePath);
        }

        /// <summary>
        /// Prints the obsolete notice on every call where a folder was given, then returns its
        /// absolute path.
        /// </summary>
        public string GetBaseFolder()
        {
            if (this.BaseFolder == FOLDER_OF_CONFIG_FILE)
                return null;

            Console.WriteLine("The --baseFolder setting is obsolete and going to be removed in a future version, please set the working directory before running SpecSync instead.");
            return Path.GetFullPath(this.BaseFolder);
        }

        /// <summary>
        /// Null means output goes only to the console; otherwise the log path is made absolute.
        /// </summary>
        public string GetLogFile()
        {
            if (this.LogFile == NO_LOG_FILE)
                return null;

            return Path.GetFullPath(this.LogFile);
        }
    }
}

namespace SpecSync.CLI.Options
{
    /// <summary>
    /// Base class for the push and pull verbs. It merges the obsolete build server flag into
    /// DisableLocalChanges.
    /// </summary>
    public abstract class SyncOptions : LocalTestCaseProcessingOptions
    {
        [Option("buildServerMode", Required = false, Default = false, HelpText = "Obsolete, please use --disableLocalChanges instead", Hidden = true)]
        public bool BuildServerMode
        {
            get; set;
        }

        [Option("disableLocalChanges", Required = false, Default = false, HelpText = "If specified, only those changes will be performed that do not need any change in the local feature file. Linking new scenarios or pulling changes from Azure DevOps are skipped.")]
        public bool DisableLocalChanges
        {
            get; set;
        }

        [Option("force", Required = false, Default = false, HelpText = "If specified, SpecSync update test cases even if there is no local change and the test case was not modified remotely.")]
        public bool Force
        {
            get; set;
        }

        /// <summary>
        /// Either flag turns the mode on. The obsolete notice is printed on every call where
        /// --buildServerMode is set, so calling this repeatedly repeats the message.
        /// </summary>
        public bool GetDisableLocalChanges() {
            if (this.BuildServerMode)
                Console.WriteLine("The --buildServerMode setting is obsolete and going to be removed in a future version, please use --disableLocalChanges instead.");
            return this.BuildServerMode || this.DisableLocalChanges;
        }
    }
}

namespace SpecSync.CLI.Options
{
    [Verb("version", HelpText = "Display version and license information.")]
    public class VersionOptions : SpecSyncOptions, IVersionOptions
    {
        /// <summary>
        /// According to the help text, bare output skips the configuration and license checks as
        /// well as the extra details.
        /// </summary>
        [Option('b', "bare", Required = false, Default = false, HelpText = "If specified, only the bare version number is displayed and no configuration and license check is performed.")]
        public bool BareOutput
        {
            get; set;
        }
    }
}
