/*
 * Checks that a pending SMTP change has a consistent username and password choice before any
 * stored secret is replaced or dropped, then runs EmailSettings' own validation.
 */
namespace WebSiteMonitor.Core;

/// <summary>Validates a pending SMTP configuration before replacing or removing its existing secret.</summary>
public static class EmailSettingsPreflight
{
    public static void Validate(EmailSettings value, bool replacePassword, bool passwordEntered,
        bool requireConnection = false)
    {
        // Null or empty means no authentication; any other username, even whitespace only, goes
        // through the credential checks.
        if (!string.IsNullOrEmpty(value.Username))
        {
            if (string.IsNullOrWhiteSpace(value.Username))
                throw new ArgumentException("SMTPユーザー名に空白だけを指定することはできません。");
            if (replacePassword && !passwordEntered)
                throw new ArgumentException("パスワードの更新が選択されていますが、パスワードが未入力です。入力するか、保存済みを使用する場合は更新のチェックを外してください。");
            // Keeping the stored password needs one to exist.
            if (!replacePassword && string.IsNullOrEmpty(value.ProtectedPassword))
                throw new ArgumentException("保存済みのSMTPパスワードがありません。パスワードを入力してください。");
        }
        else if (passwordEntered)
            throw new ArgumentException("パスワードを使用する場合はSMTPユーザー名も入力してください。");
        // Runs only after the credential checks pass; requireConnection is passed through
        // unchanged.
        value.Validate(requireConnection);
    }
}
