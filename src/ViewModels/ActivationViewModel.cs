/*
 * Holds the state of a license activation form for data binding: the entered key, a busy flag, at
 * most one error or success message, and the activated license. Each setter raises change
 * notifications for the computed flags that depend on it. Bound controls therefore re-evaluate
 * CanActivate, CanSkip, HasError, HasSuccess and IsActivated without any extra calls.
 */
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.UI.ViewModels;

public class ActivationViewModel : BaseViewModel
{
    private string _licenseKey = string.Empty;
    private bool _isActivating;
    private string _errorMessage = string.Empty;
    private string _successMessage = string.Empty;
    private LicenseInfo _activatedLicense;

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            // Editing the key clears earlier error or success text, but only when the value
            // actually changed.
            if (SetProperty(ref _licenseKey, value))
            {
                OnPropertyChanged(nameof(IsKeyEntered));
                ClearMessages();
            }
        }
    }

    public bool IsKeyEntered => !string.IsNullOrWhiteSpace(_licenseKey);

    public bool IsActivating
    {
        get => _isActivating;
        set
        {
            if (SetProperty(ref _isActivating, value))
            {
                OnPropertyChanged(nameof(CanActivate));
                OnPropertyChanged(nameof(CanSkip));
            }
        }
    }

    public bool CanActivate => IsKeyEntered && !_isActivating;
    public bool CanSkip => !_isActivating;

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

    public string SuccessMessage
    {
        get => _successMessage;
        set
        {
            if (SetProperty(ref _successMessage, value))
                OnPropertyChanged(nameof(HasSuccess));
        }
    }

    public bool HasSuccess => !string.IsNullOrWhiteSpace(_successMessage);

    public LicenseInfo ActivatedLicense
    {
        get => _activatedLicense;
        set
        {
            if (SetProperty(ref _activatedLicense, value))
                OnPropertyChanged(nameof(IsActivated));
        }
    }

    /// <summary>
    /// The null-conditional comparison makes a null license count as not activated.
    /// </summary>
    public bool IsActivated => _activatedLicense?.IsValid == true;

    public void ClearMessages()
    {
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
    }

    /// <summary>
    /// The other message is cleared first, so at most one of HasError and HasSuccess is true.
    /// </summary>
    public void SetError(string message)
    {
        SuccessMessage = string.Empty;
        ErrorMessage = message;
    }

    public void SetSuccess(string message)
    {
        ErrorMessage = string.Empty;
        SuccessMessage = message;
    }
}
