using System;
using System.Text;
using System.Windows.Forms;

namespace _i.Backend
{
// ============================================================ //
//   Login feedback
// ============================================================ //
// LoginFeedback is the single place that turns a login outcome into a precise,
// user-facing signal: which issue it is, how plainly to say why, and how long
// to block the next attempt. It is deliberately UI-free -- the dialogs only
// render what this computes.
internal sealed class LoginFeedback {
	internal LoginIssue	Issue;
	internal bool		IsError;
	internal int		CooldownSeconds;

	internal const string OtherDeviceMessage =
		"Tài khoản đang được sử dụng trên thiết bị khác. Nếu bạn đã mở SELSABEX Client trên máy này (kể cả bản cũ), hãy dùng hoặc đóng cửa sổ đó trước.";
	internal const string LocalClientMessage =
		"SELSABEX Client đang chạy trên máy này nên tài khoản đang được sử dụng. Hãy dùng cửa sổ đang mở, hoặc đóng nó rồi đăng nhập lại.";
	internal const string ConnectionMessage =
		"Kết nối tới máy chủ bị gián đoạn. Hãy bấm Đăng nhập để thử lại.";
	internal const string NetworkMessage =
		"Không kết nối được máy chủ. Hãy kiểm tra mạng rồi bấm Đăng nhập để thử lại.";
	internal const string ReconnectingMessage =
		"Đang kết nối lại máy chủ...";

	/// <summary>
	/// Returns null when the exception has no mapping (an ApiError with an unlisted status or code,
	/// or any other exception type), so callers must handle null. The 429 check comes first so a
	/// rate-limited reply always carries a cooldown, whatever its code.
	/// </summary>
	internal static LoginFeedback From(Exception ex, bool loggedIn) {
		ApiError api = ex as ApiError;
		if(api != null) {
			if(api.Status == 429) {
				// The cooldown is at least one second, so a zero Retry-After can never turn off
				// the block.
				int retry = Math.Max(1, api.RetryAfterSeconds);
				// Only a long wait means "locked". A short window that keeps
				// recurring is the login rate limit being hit repeatedly.
				bool locked = api.Code == "LOGIN_LOCKED"
					|| (api.Code != "LOGIN_TOO_FAST" && retry > 60);
				// The lock message rounds the wait up to whole minutes: retry 61 gives (61 + 59) /
				// 60 = 2 minutes, and 3600 gives 60. The text therefore never promises a shorter
				// wait than the cooldown enforces.
				return new LoginFeedback {
					Issue = locked ? LoginIssue.Locked : LoginIssue.TooFast,
					CooldownSeconds = retry,
					Message = locked
						? "Đăng nhập sai quá nhiều lần. Hãy thử lại sau " + ((retry + 59) / 60) + " phút."
						: "Bạn thao tác quá nhanh. Hãy thử lại sau " + retry + " giây."
				};
			}
			// These codes are tested before the 401 branch, so they map to OtherDevice whatever
			// their status is.
			if(api.Code == "ACCOUNT_IN_USE" || api.Code == "DEVICE_IN_USE" || api.Code == "SEAT_TICKET_INVALID")
				return new LoginFeedback { Issue = LoginIssue.OtherDevice, Message = OtherDeviceMessage };
			// The same 401 means wrong credentials before login and an expired session after it.
			if(api.Status == 401) {
				if(!loggedIn)
					return new LoginFeedback { Issue = LoginIssue.BadCredentials, IsError = true, Message = "Tài khoản hoặc mật khẩu chưa đúng. Hãy kiểm tra lại." };
				return new LoginFeedback { Issue = LoginIssue.SessionExpired, IsError = true, Message = "Phiên đăng nhập đã hết hạn. Hãy đăng nhập lại." };
			}
			if(api.Status == 426 && api.Code == "CLIENT_VERSION_UNSUPPORTED")
				return new LoginFeedback { Issue = LoginIssue.UpdateRequired, IsError = true, Message = "Có phiên bản mới, vui lòng thoát Auto và cập nhật" };
			if(api.Status >= 500)
				return new LoginFeedback { Issue = LoginIssue.Server, Message = ConnectionMessage };
			return null;
		}
		if(ex is System.Net.Http.HttpRequestException || ex is System.Net.WebException
			|| ex is OperationCanceledException || ex is TimeoutException)
			return new LoginFeedback { Issue = LoginIssue.Network, Message = NetworkMessage };
		return null;
	}

	/// <summary>
	/// Only 5xx replies and transport failures count as transient. These are the Server and Network
	/// cases of From. A 429 or any other 4xx is not retried.
	/// </summary>
	internal static bool IsTransient(Exception ex) {
		ApiError api = ex as ApiError;
		if(api != null)
			return api.Status >= 500;
		return ex is System.Net.Http.HttpRequestException || ex is System.Net.WebException
			|| ex is OperationCanceledException || ex is TimeoutException;
	}

	// The connection error message hides the kind; keep a compact diagnostic
	// trail so field reports can tell timeout/DNS/TLS apart.
	// Bounded (6 levels, 200 chars each).
	internal static string Detail(Exception ex) {
		StringBuilder sb	= new StringBuilder();
		for(int i = 0; ex != null && i < 6; ex = ex.InnerException, i++) {
			if(i > 0)
				sb.Append(" <- ");
			sb.Append(ex.GetType().Name);
			System.Net.WebException web = ex as System.Net.WebException;
			if(web != null)
				sb.Append('[').Append(web.Status).Append(']');
			System.Net.Sockets.SocketException sock = ex as System.Net.Sockets.SocketException;
			if(sock != null)
				sb.Append('[').Append(sock.SocketErrorCode).Append('/').Append(sock.ErrorCode).Append(']');
			ApiError api = ex as ApiError;
			if(api != null)
				sb.Append('[').Append(api.Status).Append(' ').Append(api.Code).Append(']');
			if(ex is OperationCanceledException)
				sb.Append("[timeout/cancel]");
			// Line breaks are flattened so the whole trail stays on one log line.
			string msg = (ex.Message ?? "").Replace('\r', ' ').Replace('\n', ' ');
			if(msg.Length > 200)
				msg = msg.Substring(0, 200);
			sb.Append(": ").Append(msg);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Defaults to empty so a feedback object built without a message never carries null.
	/// </summary>
	internal string Message = "";
}
}
