/*
 * Turns an upload precheck result into display text for a file name, all within the constructor.
 * It picks the first precheck result whose success matches the overall outcome. For a success it
 * uses that result's cleaned name, predicted version and scheme; otherwise it uses the first
 * failing naming-scheme result. It then splits the file name into FirstName, MiddleName and
 * LastName, with the failing span in MiddleName, and sets CheckResult to a localized message.
 */
using System.Linq;
using Cyritor.Shared;
using Cyritor.ViewModels;

namespace Cyritor.Models;
public class NamingCheckInfo
{
    public bool AllSuccess { get; set; }

    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string LastName { get; set; }

    public string CheckResult { get; set; }

    private string m_fileName;

    public NamingCheckInfo(DocumentUploadPrecheckResultDto precheckResult, string fileName)
    {
        AllSuccess = precheckResult.AllSuccess;
        m_fileName = fileName;
        // When everything succeeded this picks the first successful result; otherwise it picks the
        // first failed one.
        HandleCheckResult(precheckResult.PrecheckResults.FirstOrDefault(r => r.Success == AllSuccess));
    }

    private void HandleCheckResult(DocumentUploadPrecheckResultDto.Result result)
    {
        if (result.Success)
        {
            // The success branch builds a naming-scheme result from the precheck result itself, so
            // success and failure both go through the same path below.
            SetCheckResult(new DocumentUploadPrecheckResultDto.NamingSchemeResult()
            {
                CleanFileName = result.FileName,
                PredictedVersion = result.PredictedVersion,
                NamingSchemeName = result.PredictedNamingScheme,
                Success = true
            });
        }
        else
        {
            // This can be null when no naming scheme failed, which leads to the no-scheme message.
            var errorResult = result.NamingSchemeResults.FirstOrDefault(nsr => !nsr.Success);
            SetCheckResult(errorResult);
        }
    }

    private void SetCheckResult(DocumentUploadPrecheckResultDto.NamingSchemeResult result)
    {
        if (result is not null)
        {
            SetCheckNameResult(result);
            CheckResult = result.Success ? GetSuccessText(result) : GetFailedText(result);
        }
        else
        {
            // With no naming-scheme result, the whole file name goes to FirstName and no span is
            // marked.
            SetOnlyFirstName(m_fileName);
            CheckResult = CyritorViewModel.LanguageResource["NoNamingScheme"] as string;
        }
    }

    private void SetCheckNameResult(DocumentUploadPrecheckResultDto.NamingSchemeResult result)
    {
        if (result.Success)
        {
            SetOnlyFirstName(m_fileName);
        }
        else if (result.ErrorPosition.HasValue)
        {
            // Example: for "AB-XY-01.ifc" with ErrorPosition 3 and ErrorLength 2, this gives
            // "AB-", then "XY", then the remaining 12-3-2=7 characters "-01.ifc". ErrorLength must
            // have a value whenever ErrorPosition does, and position plus length must not exceed
            // the name length, or Substring throws.
            FirstName = m_fileName.Substring(0, result.ErrorPosition.Value);
            MiddleName = m_fileName.Substring(result.ErrorPosition.Value, result.ErrorLength.Value);
            LastName = m_fileName.Substring(result.ErrorPosition.Value + result.ErrorLength.Value, m_fileName.Length - result.ErrorPosition.Value - result.ErrorLength.Value);
        }
        else
        {
            SetOnlyFirstName(m_fileName);
        }
    }

    private string GetSuccessText(DocumentUploadPrecheckResultDto.NamingSchemeResult result)
    {
        var success = CyritorViewModel.LanguageResource["NameValidSuccess"] as string;
        // The placeholders are filled with the predicted version and the cleaned name, not the
        // original file name.
        success = success.Replace("{{versionNumber}}", result.PredictedVersion.ToString());
        success = success.Replace("{{fileName}}", result.CleanFileName);
        if (result.NamingSchemeName is null)
        {
            return success;
        }
        // The scheme name is used as a language resource key, and its localized text is prefixed
        // to the message.
        return $"{CyritorViewModel.LanguageResource[result.NamingSchemeName]}: {success}";
    }

    private string GetFailedText(DocumentUploadPrecheckResultDto.NamingSchemeResult result)
    {
        if (result.ErrorType == "NamingSchemaValidationFailed")
        {
            // Only this error type uses a template, filled with the failing group name and the raw
            // scheme name, which is not localized here.
            return (CyritorViewModel.LanguageResource[result.ErrorType] as string)
                .Replace("{{group}}", result.FailedGroupName)
                .Replace("{{namingSchema}}", result.NamingSchemeName);
        }
        // Any other error shows the localized scheme name and the localized error type, separated
        // by a colon.
        return $"{CyritorViewModel.LanguageResource[result.NamingSchemeName]}: {CyritorViewModel.LanguageResource[result.ErrorType]}";
    }

    private void SetOnlyFirstName(string firstName)
    {
        FirstName = firstName;
        MiddleName = string.Empty;
        LastName = string.Empty;
    }
}
