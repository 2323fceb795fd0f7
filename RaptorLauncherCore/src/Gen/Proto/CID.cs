namespace Raptor.Launcher.Core.Gen.Proto {

  /// <summary>
  /// Command ids sent in the CGI request's "CID" header as their numeric value. The server answers
  /// each with the message type its caller parses.
  /// </summary>
  public enum CID {
    CENTER_REQ_LOGIN_REQUEST = 1001,
    CENTER_REQ_REGISTER_REQUEST = 1002,
    CENTER_REQ_REFRESH_TOKEN = 1003,
    CENTER_REQ_FORGET_THE_PASSWORD = 1004,
    CENTER_REQ_ISMSG = 1005,
    CENTER_REQ_SENDMSG_SMS = 1006,
    CENTER_REQ_SENDMSG_VERIFY_SMS = 1007,
    CENTER_REQ_SENDMSG_CANCEL_ACCOUNT_SMS = 1008,
    CENTER_REQ_PLAYER_VERIFY = 1009,
    CENTER_REQ_PLAYER_BINDING = 1010,
    CENTER_REQ_PLAYER_CHANGE_BINDING_PHONE = 1011,
    CENTER_REQ_PLAYER_CANCEL_ACCOUNT = 1012,
    CENTER_REQ_REALNAME_ANNUNCIATE = 1013,
    CENTER_REQ_ANNUNCIATE = 1014,
    CENTER_REQ_WX_PC_TICKET = 1015,
    CENTER_REQ_WX_AUTH_POLL = 1016,
    LOGGER_REQ_CLIENT_REPORT = 2001,
  }

  /// <summary>Cpb_ClientReportItem.Type values.</summary>
  public enum ClientReportType {
    Exception = 1,
    UI = 2,
    /// <summary>A click on the page; the same reports as <see cref="UI"/>.</summary>
    ClickUi = UI,
    /// <summary>A click on a mapped window control (title bar), reported while the launcher is active.</summary>
    ClickUiMapped = 3,
  }
}
