// Stands in for NetSparkleUpdater's interfaces (not served): the members UpdateService implements.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Interfaces;

public interface ISignatureVerifier
{
    SecurityMode SecurityMode { get; set; }
    bool HasValidKeyInformation();
    ValidationResult VerifySignature(string signature, byte[] dataToVerify);
    ValidationResult VerifySignatureOfFile(string signature, string binaryPath);
    ValidationResult VerifySignatureOfString(string signature, string data);
}

/// <summary>The application's name and version, as the configuration stores and compares them.</summary>
public interface IAssemblyAccessor
{
    string AssemblyCompany { get; }
    string AssemblyCopyright { get; }
    string AssemblyDescription { get; }
    string AssemblyTitle { get; }
    string AssemblyProduct { get; }
    string AssemblyVersion { get; }
}
