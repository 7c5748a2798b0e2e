/*
 * Options for the publish-test-results verb: which result files to upload, the test configuration
 * and suite to target, run metadata, and the build or release to associate the run with. Each text
 * option defaults to a bracketed placeholder, and the Get methods turn placeholders and blank
 * values into null, parse '#id' forms into IDs and make file paths absolute. Build and release
 * details that are not given explicitly are read from Azure Pipelines environment variables
 * through GetStringEnvironmentVariable. GetBuildId stores a detected build ID back into BuildId,
 * so later calls see it as explicit. GetPipelineReference and GetReleasePipelineReference combine
 * these getters into reference objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommandLine;
using CommandLine.Text;

using SpecSync.AzureDevOps.Configuration;
using System.IO;
using System.Xml.XPath;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("publish-test-results", HelpText = "Publish local test results to Azure DevOps server.")]
    public class PublishTestResultsOptions : ConnectOptions
    {
        /// <summary>
        /// Placeholder texts shown as defaults in help; a property still equal to one of them means
        /// the option was omitted.
        /// </summary>
        public const string USE_FROM_CONFIG_FILE = "[use from config file]";
        public const string USE_FROM_CONFIG_FILE_OR_DETECT = "[use from config file or detect automatically]";
        public const string GET_FROM_TEST_RESULT_FILE = "[get from test result file]";
        public const string NOT_SPECIFIED = "[not specified]";
        public const string DETECT_FROM_CURRENT_BUILD = "[detect from current build]";
        public const string SCAN_ALL_PLANS = "[all test plans are scanned through]";
        public const string ONLY_RESULT_ATTACHED = "[only test result file attached]";

        /// <summary>
        /// The Usage attribute makes the parser's help output list these examples, prefixed with
        /// the given alias.
        /// </summary>
        [Usage(ApplicationAlias = "> SpecSync4AzureDevOps")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Publish TRX test result to Azure DevOps for a test configuration name",
                    new PublishTestResultsOptions
                    {
                        TestConfiguration = "Windows 10",
                        TestResultFile = "test-results.trx"
                    });
                // Same as the first example but in the '#41' form, which GetTestConfiguration
                // parses as configuration ID 41.
                yield return new Example("Publish TRX test result to Azure DevOps for a test configuration ID",
                    new PublishTestResultsOptions
                    {
                        TestConfiguration = "#41",
                        TestResultFile = "test-results.trx"
                    });
                yield return new Example("Publish Cucumber Java JUnit XML test result",
                    new PublishTestResultsOptions
                    {
                        TestConfiguration = "Windows 10",
                        TestResultFile = "test-results.xml",
                        TestResultFileFormat = "CucumberJavaJUnitXml"
                    });
            }
        }

        [Option('c', "testConfiguration", Required = false, Default = USE_FROM_CONFIG_FILE, HelpText = "The Azure DevOps test configuration name or ID to publish the results for. For specifying an ID, use '#1234' format.")]
        public string TestConfiguration { get; set; }

        [Option('f', "testResultFileFormat", Required = false, Default = USE_FROM_CONFIG_FILE_OR_DETECT, HelpText = "The file format of the file to publish (use '?' to list possible formats).")]
        public string TestResultFileFormat { get; set; }

        [Option('r', "testResultFile", Required = false, Default = USE_FROM_CONFIG_FILE, HelpText = "The file path of the test result (.trx, .xml or .json) file to publish. Multiple files can be specified, separated by a semicolon (e.g. 'result1.trx;result2.trx').")]
        public string TestResultFile { get; set; }

        [Option("runName", Required = false, Default = GET_FROM_TEST_RESULT_FILE, HelpText = "The name of the test run to be created.")]
        public string RunName { get; set; }

        [Option("runComment", Required = false, Default = NOT_SPECIFIED, HelpText = "The comment field of the test run to be created.")]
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

        [Option("disablePipelineAssociation", Required = false, Default = false, HelpText = "If specified, the published test results will not be associated to the build or release pipeline. This is useful if the Azure DevOps project of the build is different to the project of the Test Cases. See https://links.example/specsync-pipeline-not-found for details.")]
        public bool DisablePipelineAssociation { get; set; }

        [Option("testSuite", Required = false, Default = USE_FROM_CONFIG_FILE, HelpText = "A test suite name or ID to publish the test results to. For specifying an ID, use '#1234' format. (e.g. 'My Suite' or '#1234')")]
        public string TestSuite { get; set; }

        [Option("testPlanId", Required = false, Default = SCAN_ALL_PLANS, HelpText = "The ID of the test plan to search the test suite in. (e.g. '123')")]
        public string TestPlanId { get; set; }

        [Option("attachedFiles", Required = false, Default = ONLY_RESULT_ATTACHED, HelpText = "Semicolon separated list of file paths that should be attached to the test run additionally. (e.g. 'error1.png;error2.log')")]
        public string AttachedFiles { get; set; }

        public TestConfigurationConfiguration GetTestConfiguration()
        {
            if (TestConfiguration == USE_FROM_CONFIG_FILE)
                return null;

            // Maps '#41' to Id 41 and anything else to a Name, e.g. 'Windows 10'; this includes
            // '#abc', whose tail is not a number.
            if (TestConfiguration.StartsWith("#") && int.TryParse(TestConfiguration.Substring(1), out int testConfigurationId))
                return new TestConfigurationConfiguration()
                {
                    Id = testConfigurationId
                };

            return new TestConfigurationConfiguration()
            {
                Name = TestConfiguration
            };
        }

        /// <summary>
        /// Returns null for the placeholder; otherwise splits on semicolons via SplitFileSpecifier,
        /// so 'a.trx;b.trx' yields two absolute paths.
        /// </summary>
        public List<string> GetTestResultFile()
        {
            if (TestResultFile == USE_FROM_CONFIG_FILE)
                return null;
            return SplitFileSpecifier(TestResultFile).ToList();
        }

        public string GetTestResultFileFormat()
        {
            // Whitespace-only input counts as omitted, so --testResultFileFormat " " behaves as if
            // the option were not passed. Any other text, '?' included, is returned untrimmed.
            if (TestResultFileFormat == USE_FROM_CONFIG_FILE_OR_DETECT || string.IsNullOrWhiteSpace(TestResultFileFormat))
                return null;
            return TestResultFileFormat;
        }

        public string GetRunName()
        {
            // RunName, RunComment, TestResultComment and BuildNumber share this pattern: a
            // placeholder or blank value gives null, and anything else is trimmed.
            if (RunName == GET_FROM_TEST_RESULT_FILE || string.IsNullOrWhiteSpace(RunName))
                return null;
            return RunName.Trim();
        }

        public string GetRunComment()
        {
            if (RunComment == NOT_SPECIFIED || string.IsNullOrWhiteSpace(RunComment))
                return null;
            return RunComment.Trim();
        }

        public string GetTestResultComment()
        {
            if (TestResultComment == NOT_SPECIFIED || string.IsNullOrWhiteSpace(TestResultComment))
                return null;
            return TestResultComment.Trim();
        }

        public string GetBuildNumber()
        {
            if (BuildNumber == DETECT_FROM_CURRENT_BUILD || string.IsNullOrWhiteSpace(BuildNumber))
                return null;
            return BuildNumber.Trim();
        }

        /// <summary>
        /// The release ID comes only from RELEASE_RELEASEID, since no command-line option sets it.
        /// DisablePipelineAssociation suppresses it, and a missing or non-numeric value yields
        /// null.
        /// </summary>
        public int? GetReleaseId()
        {
            if (DisablePipelineAssociation)
                return null;

            var releaseId = GetStringEnvironmentVariable("RELEASE_RELEASEID");
            if (releaseId == null)
                return null;

            if (!int.TryParse(releaseId, out int releaseIdInt))
                return null;
            return releaseIdInt;
        }

        /// <summary>
        /// Resolves the build ID in two stages: when --buildId was omitted, the ID is detected from
        /// BUILD_BUILDID and written into BuildId, and then BuildId is parsed. Examples:
        /// BUILD_BUILDID='345' with no release gives 345; BUILD_BUILDID='abc' prints a warning (if
        /// showWarning) and gives null; an explicit --buildId " " gives null; an explicit '12x'
        /// throws SpecSyncConfigurationException.
        /// </summary>
        public int? GetBuildId(bool showWarning = true)
        {
            if (DisablePipelineAssociation)
                return null;

            if (BuildId == DETECT_FROM_CURRENT_BUILD)
            {
                var realBuildId = GetStringEnvironmentVariable("BUILD_BUILDID");
                if (realBuildId == null)
                    return null;

                // When GetReleaseId finds a release, the detected build ID is discarded so that
                // only one pipeline is reported.
                if (GetReleaseId() != null) 
                    return null; //cannot be both

                if (!int.TryParse(realBuildId, out int buildIdInt))
                {
                    if(showWarning)
                        Console.WriteLine($"Warning: The content of the BUILD_BUILDID environment variable ('{realBuildId}') is not an Azure DevOps build ID. To associate the created Test Run with a build, try specifying the --buildId or the --buildNumber parameter explicitly. See https://links.example/specsync-build for details. To hide this warning, use '--buildId \" \"'.");
                    return null;
                }
                // Storing the detected value sends later calls down the explicit-value path, which
                // skips the environment lookup and the release check.
                BuildId = realBuildId;
            }

            if (string.IsNullOrWhiteSpace(BuildId))
                return null;

            // Only explicit values reach this throw, because a detected value has already parsed
            // successfully above.
            if (!int.TryParse(BuildId, out int realId))
                throw new SpecSyncConfigurationException($"Invalid build ID '{BuildId}'. Build ID must be a number. Consider specifying '--buildNumber' instead.");

            return realId;
        }

        public string GetBuildFlavor()
        {
            if (BuildFlavor == DETECT_FROM_CURRENT_BUILD)
            {
                // Flavor is only detected when a build ID resolves. showWarning is false, so the
                // BUILD_BUILDID warning is not printed again. An explicitly given flavor is used
                // even without a build ID.
                if (GetBuildId(false) == null)
                    return null;
                // The environment value, possibly null, replaces the placeholder, so later calls
                // skip detection.
                BuildFlavor = GetStringEnvironmentVariable("BUILDCONFIGURATION");
            }

            if (string.IsNullOrWhiteSpace(BuildFlavor))
                return null;
            return BuildFlavor.Trim();
        }

        /// <summary>
        /// Mirrors GetBuildFlavor, but reads BUILDPLATFORM.
        /// </summary>
        public string GetBuildPlatform()
        {
            if (BuildPlatform == DETECT_FROM_CURRENT_BUILD)
            {
                if (GetBuildId(false) == null)
                    return null;
                BuildPlatform = GetStringEnvironmentVariable("BUILDPLATFORM");
            }

            if (string.IsNullOrWhiteSpace(BuildPlatform))
                return null;
            return BuildPlatform.Trim();
        }

        public BuildPipelineReferenceConfiguration GetPipelineReference()
        {
            // GetBuildId runs first with warnings enabled, so any BUILD_BUILDID warning is printed
            // here once, before the flavor and platform getters call it silently.
            var result = new BuildPipelineReferenceConfiguration()
            {
                BuildId = GetBuildId(),
                BuildNumber = GetBuildNumber(),
                BuildFlavor = GetBuildFlavor(),
                BuildPlatform = GetBuildPlatform()
            };
            // Job, stage and phase details and the requester are added only when IsEnabled reports
            // true. Attempt numbers that are missing or are not integers stay null.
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

        public ReleasePipelineReferenceConfiguration GetReleasePipelineReference()
        {
            // Returns an empty reference instead of null when no release ID applies, e.g. outside
            // a release pipeline or with --disablePipelineAssociation.
            if (GetReleaseId() == null)
            {
                return new ReleasePipelineReferenceConfiguration();
            }

            return new ReleasePipelineReferenceConfiguration()
            {
                ReleaseUri = GetStringEnvironmentVariable("RELEASE_RELEASEURI"),
                ReleaseEnvironmentUri = GetStringEnvironmentVariable("RELEASE_ENVIRONMENTURI"),
                RequestedForId = GetStringEnvironmentVariable("RELEASE_REQUESTEDFORID")
            };
        }

        /// <summary>
        /// Unset or whitespace-only variables become null and others are trimmed, so callers only
        /// need a null check.
        /// </summary>
        private string GetStringEnvironmentVariable(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
            return null;
        }

        private int? GetIntEnvironmentVariable(string name)
        {
            var value = GetStringEnvironmentVariable(name);
            if (value == null || !int.TryParse(value, out int intValue))
                return null;
            return intValue;
        }

        public TestSuiteConfiguration GetTestSuite()
        {
            if (TestSuite == USE_FROM_CONFIG_FILE)
                return null;

            var result = new TestSuiteConfiguration();

            // '#12' sets Id 12; 'My Suite', or a non-numeric '#x', sets Name.
            if (TestSuite.StartsWith("#") && int.TryParse(TestSuite.Substring(1), out int testSuiteId))
                result.Id = testSuiteId;
            else
                result.Name = TestSuite;

            // The plan ID is attached only when a suite was given, because the method returns null
            // before reaching this point. Leading '#' characters are stripped, so '123' and '#123'
            // both give 123, while 'abc' throws.
            if (TestPlanId != SCAN_ALL_PLANS)
            {
                if (!int.TryParse(TestPlanId.TrimStart('#'), out int realPlanId))
                    throw new SpecSyncConfigurationException($"Invalid Test Plan ID '{TestPlanId}'.");

                result.TestPlanId = realPlanId;
            }

            return result;
        }

        /// <summary>
        /// Returns null for the placeholder, otherwise the absolute paths of the extra files; e.g.
        /// 'error1.png;error2.log' gives two entries.
        /// </summary>
        public string[] GetAttachedFiles()
        {
            if (AttachedFiles == ONLY_RESULT_ATTACHED)
                return null;

            var files = SplitFileSpecifier(AttachedFiles);
            return files.ToArray();
        }

        /// <summary>
        /// Splits on ';', trims spaces and single or double quotes from each entry, drops empty
        /// entries and resolves each one against the current directory. Example: " 'a.trx' ;;b.trx"
        /// gives the full paths of a.trx and b.trx.
        /// </summary>
        private string[] SplitFileSpecifier(string specifier)
        {
            return specifier.Split(';')
                .Select(f => f.Trim(' ', '\'', '"'))
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(Path.GetFullPath)
                .ToArray();
        }
    }
}
