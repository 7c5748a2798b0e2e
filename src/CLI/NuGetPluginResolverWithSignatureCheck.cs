/*
 * Returns the author certificate thumbprint of a plugin NuGet package, but only after its
 * signature passes NuGet client policy verification. An unsigned package yields null before any
 * verification. Otherwise a verifier is built with integrity, allow-list and trust providers,
 * using the client policy loaded from the settings of _packagesFolder. An invalid result logs its
 * issues, raises a warning and yields null. A valid non-author signature also yields null; only a
 * valid author signature yields its certificate thumbprint.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Signing;
using SpecSync.IO;
using SpecSync.Plugins;
using SpecSync.Tracing;

namespace SpecSync.CLI;

public class NuGetPluginResolverWithSignatureCheck : NuGetPluginResolver
{
    public NuGetPluginResolverWithSignatureCheck(ISpecSyncTracer tracer, ISyncSettings settings, IConsole console, IFileSystem fileSystem) : base(tracer, settings, console, fileSystem)
    {
    }

    protected override async Task<string?> GetAuthorSignatureThumbprint(PackageReaderBase packageReader)
    {
        var signature = await packageReader.GetPrimarySignatureAsync(CancellationToken.None);
            
        if (signature == null)
            return null;
        var result = await VerifySignature(packageReader);

        var logs = result.Results.SelectMany(p => p.Issues).ToArray();

        // Issues are logged when the Plugin diag category is enabled or validation failed. A
        // failure sends them to verbose output; a success sends them to the Plugin diag category.
        if (_tracer.IsDiagCategoryEnabled("Plugin") || !result.IsValid)
            foreach (var log in logs)
            {
                var logMessage = $"{log.Level}: {log.Message} ({log.Code})";

                if (!result.IsValid)
                    _tracer.LogVerbose(logMessage);
                else
                    _tracer.LogDiag("Plugin", logMessage);
            }

        if (!result.IsValid)
        {
            // Only issues at error level are listed in the warning text.
            _tracer.TraceWarning(WarningCode.PluginSignatureValidationCheckFailed,
                "The NuGet package signature cannot be validated. Errors: " +
                string.Join(", ", logs.Where(i => i.Level == NuGet.Common.LogLevel.Error)
                .Select(i => i.Message)));

            return null;
        }
            
        _tracer.LogVerbose($"The NuGet package has a valid {signature.Type} signature, issued by {signature.SignerInfo.Certificate?.Subject}.");

        // A valid signature of another type, such as a repository signature, is accepted but
        // yields no thumbprint.
        if (signature.Type != SignatureType.Author)
            return null;

        return signature.SignerInfo.Certificate?.Thumbprint;
    }

    private async Task<VerifySignaturesResult> VerifySignature(PackageReaderBase packageReader)
    {
        var clientPolicyContext = ClientPolicyContext.GetClientPolicy(Settings.LoadDefaultSettings(_packagesFolder), _packageLogger);

        // Only allow-list entries marked AllowUntrustedRoot pass their fingerprints to the trust
        // provider. A null allow list gives a null sequence.
        var fingerprintAlgorithmsByFingerprint = clientPolicyContext.AllowList
            ?.Where(c => c.AllowUntrustedRoot)
            .Select(c => new KeyValuePair<string, NuGet.Common.HashAlgorithmName>(c.Fingerprint, c.FingerprintAlgorithm));
        var verifier = new PackageSignatureVerifier(new List<ISignatureVerificationProvider>
        {
            new IntegrityVerificationProvider(),
            new AllowListVerificationProvider(clientPolicyContext.AllowList,
                clientPolicyContext.Policy == NuGet.Common.SignatureValidationMode.Require,
                "The client allow list is empty", "There is no matching client certificate"),
            new SignatureTrustAndValidityVerificationProvider(fingerprintAlgorithmsByFingerprint),
        });

        var settings = SignedPackageVerifierSettings.GetVerifyCommandDefaultPolicy();
        return await verifier.VerifySignaturesAsync(packageReader, settings, CancellationToken.None);
    }
}
