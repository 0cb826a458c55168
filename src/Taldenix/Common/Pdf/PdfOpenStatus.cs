/*
 * Open outcomes, telling a missing password apart from a wrong one.
 */
namespace Taldenix.Common.Pdf;

public enum PdfOpenStatus
{
    Opened,
    PasswordRequired,
    IncorrectPassword
}
