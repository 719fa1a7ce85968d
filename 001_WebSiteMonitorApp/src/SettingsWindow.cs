/*
 * Builds two tabs of label-and-field grids seeded from the current AppSettings. On OK it copies
 * the settings record with every edited value, validates the copy, and only then exposes it as
 * Value with DialogResult true. PendingEmail is shared by OK and the test-mail button: it parses
 * and checks the mail fields, then returns email settings with the password already resolved.
 * Until OK succeeds, Value holds the original settings, so Cancel returns them unchanged.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Edits every setting but the window geometry; the SMTP password rules run before a new password is protected.</summary>
public sealed class SettingsWindow : Window
{
	readonly AppSettings settings;
	readonly ComboBox language,tls;
	readonly CheckBox favicons,notifications,tray,startup,autoStart,compact,dark,mailEnabled,replacePassword,recovery;
	readonly TextBox threshold,maxBytes,retention,incidentDays,incidentHours,host,port,username,from,to,mailTimeout;
	readonly PasswordBox password;
	public AppSettings Value { get; private set; }
	public SettingsWindow(AppSettings current,Func<EmailSettings,Task<IReadOnlyList<NotificationReceipt>>> sendTest)
	{
		Value=settings=current;
		DialogForm.Prepare(this,"設定",600);
		Grid general=DialogForm.Fields(),mail=DialogForm.Fields();
		// Any language other than "en" shows as Japanese at index 0. Accept maps the index back to
		// "en" or "ja".
		language=DialogForm.Add(general,"言語",Choices(current.Language=="en"?1:0,"日本語","English"));
		favicons=DialogForm.Check(general,"ファビコンを表示",current.ShowFavicons);
		notifications=DialogForm.Check(general,"デスクトップ通知",current.NotificationsEnabled);
		tray=DialogForm.Check(general,"最小化時にトレイへ格納",current.MinimizeToTray);
		startup=DialogForm.Check(general,"Windows起動時に開始",current.StartWithWindows);
		autoStart=DialogForm.Check(general,"起動時に監視を開始",current.StartMonitoringOnLaunch);
		compact=DialogForm.Check(general,"コンパクト表示",current.CompactMode);
		dark=DialogForm.Check(general,"ダークモード",current.DarkMode);
		threshold=DialogForm.Text(general,"異常と判定する連続失敗回数",current.FailureThreshold.ToString());
		maxBytes=DialogForm.Text(general,"応答サイズの上限（バイト）",current.MaxResponseBytes.ToString());
		retention=DialogForm.Text(general,"ログ保存期間（日）",current.LogRetentionDays.ToString());
		incidentDays=DialogForm.Text(general,"障害ラベルの表示期間（日）",current.RecentIncidentDays.ToString());
		// A null RecentIncidentHours round-trips as blank text, and Accept turns blank back into
		// null.
		incidentHours=DialogForm.Text(general,"障害ラベルの表示期間（時間、空欄: 日数を使用）",current.RecentIncidentHours?.ToString() ?? "");
		EmailSettings email=current.Email;
		mailEnabled=DialogForm.Check(mail,"メール通知",email.Enabled);
		host=DialogForm.Text(mail,"SMTPサーバー",email.Host);
		port=DialogForm.Text(mail,"ポート",email.Port.ToString());
		// The combo index is the SmtpTlsMode value cast to int, and PendingEmail casts the index
		// back, so the item order must match the enum order.
		tls=DialogForm.Add(mail,"暗号化",Choices((int)email.TlsMode,"STARTTLS","SSL/TLS"));
		username=DialogForm.Text(mail,"SMTPユーザー名",email.Username);
		password=DialogForm.Add(mail,"SMTPパスワード",new PasswordBox());
		// This is checked by default only when no password is stored yet, so a first password is
		// taken from the box. An existing password is kept unless the user asks to replace it.
		replacePassword=DialogForm.Check(mail,"保存済みのパスワードを置き換える",email.ProtectedPassword.Length==0);
		from=DialogForm.Text(mail,"送信元アドレス",email.From);
		to=DialogForm.Text(mail,"宛先（; 区切り）",email.To);
		recovery=DialogForm.Check(mail,"復旧時もメールする",email.NotifyRecovery);
		mailTimeout=DialogForm.Text(mail,"タイムアウト（秒）",email.TimeoutSeconds.ToString());
		Button test=DialogForm.Add(mail,"",new Button{Content="テストメールを送信".T(),HorizontalAlignment=HorizontalAlignment.Left,MinWidth=120});
		test.Click+=async(_,_)=>
		{
			try
			{
				// The settings are built before the button is disabled, so a validation error
				// leaves the button enabled. This call passes true for requireConnection, whereas
				// Accept passes false.
				EmailSettings pending=PendingEmail(true);
				test.IsEnabled=false;
				IReadOnlyList<NotificationReceipt> receipts=await sendTest(pending);
				UiMessage.Show(this,string.Join("\n",receipts.Select(r=>r.Accepted?"テストメールを送信しました":"テストメールを送信できません: "+r.Outcome)));
			}
			catch(Exception error) when(error is ArgumentException or InvalidOperationException or CryptographicException) { UiMessage.Show(this,error.Message); }
			finally { test.IsEnabled=true; }
		};
		TabControl tabs=new();
		tabs.Items.Add(new TabItem{Header="全般".T(),Content=new ScrollViewer{Content=general,Padding=new Thickness(12),VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
		tabs.Items.Add(new TabItem{Header="メール".T(),Content=new ScrollViewer{Content=mail,Padding=new Thickness(12),VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
		DialogForm.Page(this,tabs,Accept);
	}
	static ComboBox Choices(int selected,params string[] items) => new(){ItemsSource=items.Select(i=>i.T()).ToList(),SelectedIndex=selected};
	/// <summary>The preflight runs on the pending values before a newly typed password is protected; no user name leaves no password.</summary>
	EmailSettings PendingEmail(bool requireConnection)
	{
		EmailSettings email=settings.Email with { Enabled=mailEnabled.IsChecked==true, Host=host.Text.Trim(), Port=DialogForm.Number(port,"ポート"), TlsMode=(SmtpTlsMode)tls.SelectedIndex,
			Username=username.Text, From=from.Text.Trim(), To=to.Text.Trim(), NotifyRecovery=recovery.IsChecked==true, TimeoutSeconds=DialogForm.Number(mailTimeout,"タイムアウト（秒）") };
		bool replace=replacePassword.IsChecked==true;
		EmailSettingsPreflight.Validate(email,replace,password.Password.Length>0,requireConnection);
		// For example, with a user name and replace unchecked, the stored protected password is
		// kept. With replace checked, the box's text is protected, and an empty box gives an empty
		// stored password because Protect returns "" for empty input.
		return email with { ProtectedPassword=email.Username.Length==0 ? "" : replace ? PasswordProtection.Protect(password.Password) : email.ProtectedPassword };
	}
	void Accept()
	{
		try
		{
			// Each unparsable number throws ArgumentException from DialogForm.Number, so the first
			// bad field stops the copy and its label appears in the message.
			AppSettings value=settings with
			{
				Language=language.SelectedIndex==1?"en":"ja", ShowFavicons=favicons.IsChecked==true, NotificationsEnabled=notifications.IsChecked==true, MinimizeToTray=tray.IsChecked==true,
				StartWithWindows=startup.IsChecked==true, StartMonitoringOnLaunch=autoStart.IsChecked==true, CompactMode=compact.IsChecked==true, DarkMode=dark.IsChecked==true,
				FailureThreshold=DialogForm.Number(threshold,"異常と判定する連続失敗回数"), MaxResponseBytes=DialogForm.Number(maxBytes,"応答サイズの上限（バイト）"), LogRetentionDays=DialogForm.Number(retention,"ログ保存期間（日）"),
				RecentIncidentDays=DialogForm.Number(incidentDays,"障害ラベルの表示期間（日）"), RecentIncidentHours=incidentHours.Text.Trim().Length==0 ? null : DialogForm.Number(incidentHours,"障害ラベルの表示期間（時間、空欄: 日数を使用）"),
				Email=PendingEmail(false)
			};
			value.Validate();
			Value=value; DialogResult=true;
		}
		catch(Exception error) when(error is ArgumentException or CryptographicException) { UiMessage.Show(this,error.Message); }
	}
}
