/*
 * Fills the shared label-and-field grid with one site's values. On OK it copies the original
 * definition with the edited fields and validates the copy, and only then sets Value and closes
 * with DialogResult true. Value starts as the original, so a cancelled dialog returns the
 * definition unchanged. Parse and validation errors come as ArgumentException and are shown in a
 * message box, and the window stays open.
 */
using System.Windows;
using System.Windows.Controls;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Adds or edits one site; an edit keeps the Id, so the site's journal and badge carry on.</summary>
public sealed class MonitorEditor : Window
{
	readonly MonitorDefinition original;
	readonly TextBox name,url,interval,timeout,status,text,username; readonly CheckBox enabled; readonly PasswordBox password;
	public MonitorDefinition Value { get; private set; }
	public MonitorEditor(MonitorDefinition definition)
	{
		Value=original=definition;
		DialogForm.Prepare(this,"監視対象",540);
		Grid fields=DialogForm.Fields();
		name=DialogForm.Text(fields,"名前",definition.Name);
		url=DialogForm.Text(fields,"URL",definition.Url);
		interval=DialogForm.Text(fields,"確認間隔（秒）",definition.IntervalSeconds.ToString());
		timeout=DialogForm.Text(fields,"タイムアウト（秒）",definition.TimeoutSeconds.ToString());
		status=DialogForm.Text(fields,"期待するHTTPステータス",definition.ExpectedStatus.ToString());
		text=DialogForm.Text(fields,"含まれるべき文字列（空欄: 確認しない）",definition.ExpectedText);
		enabled=DialogForm.Check(fields,"監視する",definition.Enabled);
		username=DialogForm.Text(fields,"Basic認証のユーザー名",definition.Username);
		// The box always starts empty, because the stored password is never loaded into it.
		password=DialogForm.Add(fields,"パスワード（空欄: 保存済みを使用）",new PasswordBox());
		DialogForm.Page(this,fields,Accept);
	}
	/// <summary>A newly typed password is protected, an empty box keeps the stored one, and no user name clears it.</summary>
	void Accept()
	{
		try
		{
			string user=username.Text.Trim();
			MonitorDefinition value=original with { Name=name.Text.Trim(), Url=url.Text.Trim(), IntervalSeconds=DialogForm.Number(interval,"確認間隔（秒）"), TimeoutSeconds=DialogForm.Number(timeout,"タイムアウト（秒）"),
				ExpectedStatus=DialogForm.Number(status,"期待するHTTPステータス"), ExpectedText=text.Text, Enabled=enabled.IsChecked==true, Username=user, ProtectedPassword=user.Length==0 ? "" : original.ProtectedPassword };
			// Validation runs before a newly typed password is protected, so invalid input never
			// reaches the protection call.
			value.Validate();
			Value=user.Length>0 && password.Password.Length>0 ? value with { ProtectedPassword=PasswordProtection.Protect(password.Password) } : value;
			DialogResult=true;
		}
		catch(ArgumentException error) { UiMessage.Show(this,error.Message); }
	}
}
