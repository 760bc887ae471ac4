/*
 * Holds one compile-time string constant per rejection reason, grouped by feature area: sign-in,
 * login and password, email, renaming, moderation, saves, collection, reports, trials and teams,
 * friends, partners, coaches and live races. Each value is its constant's name in lowercase words
 * joined by hyphens, so FriendCodeStale becomes "friend-code-stale". Because these are const
 * fields, the compiler copies each value into every caller at build time, so code built against an
 * old value keeps it until rebuilt. A client tells codes apart only by the exact string, so a new
 * code needs a value no other code uses.
 */
namespace TorsaTec.Online;

/// <summary>
/// The short codes a rejected request is answered with. The server sends just these
/// rather than prose, so a client never has to parse a message to know what went wrong
/// and can show each code to the player in their own language.
/// </summary>
public static class ErrorCodes
{
  /// <summary>
  /// Too many attempts in too short a time, such as a wrong code tried over and over
  /// or signing in too eagerly.
  /// </summary>
  public const string TooManyTries = "too-many-tries";

  /// <summary>
  /// The server failed before it could answer; the request itself may be fine.
  /// </summary>
  public const string ServerError = "server-error";
  /// <summary>
  /// This is the request-side counterpart to ServerError. The exact spelling of every value here is
  /// what clients match on, so changing one changes what they receive.
  /// </summary>
  public const string BadRequest = "bad-request";

  /// <summary>
  /// SignedOut and BadLinkCode lack the "sign-in-" prefix the rest of this group shares, so
  /// matching on that prefix would miss them.
  /// </summary>
  public const string SignedOut = "signed-out";
  public const string BadLinkCode = "bad-link-code";
  public const string SignInBusy = "sign-in-busy";
  public const string SignInNotOffered = "sign-in-not-offered";
  public const string SignInEnded = "sign-in-ended";
  public const string SignInTooSlow = "sign-in-too-slow";
  public const string SignInCancelled = "sign-in-cancelled";
  public const string SignInFailed = "sign-in-failed";

  /// <summary>
  /// PasswordWait and HasPassword do not start with "password-", so this group has no single shared
  /// prefix.
  /// </summary>
  public const string LoginNotFound = "login-not-found";
  public const string LoginNameBad = "login-name-bad";
  public const string LoginNameTaken = "login-name-taken";
  public const string PasswordShort = "password-short";
  public const string PasswordCommon = "password-common";
  public const string PasswordWrong = "password-wrong";
  public const string RecoveryCodeWrong = "recovery-code-wrong";
  public const string PasswordWait = "password-wait";
  public const string HasPassword = "has-password";
  public const string NoPassword = "no-password";

  // Email: adding one, confirming it, sending the mail.
  public const string EmailBad = "email-bad";
  /// <summary>
  /// MailOff, MailFailed and TooManyMails use "mail" rather than "email", so a check for the
  /// "email-" prefix would not catch them.
  /// </summary>
  public const string EmailTaken = "email-taken";
  public const string MailOff = "mail-off";
  public const string MailFailed = "mail-failed";
  public const string TooManyMails = "too-many-mails";
  public const string EmailCodeWrong = "email-code-wrong";
  public const string EmailCodeEnded = "email-code-ended";
  public const string NoEmail = "no-email";

  // Renaming.
  public const string NameNotAllowed = "name-not-allowed";
  /// <summary>
  /// Neither renaming code starts with a shared prefix such as "name-"; each value must be matched
  /// whole.
  /// </summary>
  public const string NameLocked = "name-locked";

  // Moderation.
  public const string Banned = "banned";

  /// <summary>
  /// Only some save codes start with "save-"; NoSuchSave, NotACareerSave, TooManySaves and
  /// SavesTooBigInAll word it differently.
  /// </summary>
  public const string NoSuchSave = "no-such-save";
  public const string SaveKindUnknown = "save-kind-unknown";
  public const string SaveSlotName = "save-slot-name";
  public const string SaveEmpty = "save-empty";
  public const string SaveTooBig = "save-too-big";
  public const string NotACareerSave = "not-a-career-save";
  public const string TooManySaves = "too-many-saves";
  public const string SavesTooBigInAll = "saves-too-big-in-all";

  /// <summary>
  /// This general code is separate from PartnerNoCollection and CoachNoCollection, which each have
  /// their own value.
  /// </summary>
  public const string NoCollection = "no-collection";

  /// <summary>
  /// ReportsFullToday ends in "-full-today", the same ending as FriendRacesFullToday,
  /// PartnerLoansFullToday and CoachLoansFullToday.
  /// </summary>
  public const string ReportKind = "report-kind";
  public const string ReportEmpty = "report-empty";
  public const string ReportShotTooBig = "report-shot-too-big";
  public const string ReportShotBad = "report-shot-bad";
  public const string ReportsFullToday = "reports-full-today";

  /// <summary>
  /// Friend codes repeat the TeamCareer and TeamRacer endings, such as CareerUnknown, CareerRewound
  /// and RacerSpecies, but there is no friend match for TeamCareerOffline. Keep the two families in
  /// step when you add a code to either.
  /// </summary>
  public const string TrialsRetired = "trials-retired";
  public const string TeamTrialsOff = "team-trials-off";
  public const string CupOff = "cup-off";
  public const string TeamCareerUnknown = "team-career-unknown";
  public const string TeamCareerUnchecked = "team-career-unchecked";
  public const string TeamCareerOffline = "team-career-offline";
  public const string TeamCareerWaiting = "team-career-waiting";
  public const string TeamCareerNotOwned = "team-career-not-owned";
  public const string TeamCareerRewound = "team-career-rewound";
  public const string TeamRacerRemoved = "team-racer-removed";
  public const string TeamRacerSpecies = "team-racer-species";
  public const string TeamEmpty = "team-empty";
  public const string TeamTooMany = "team-too-many";
  public const string TeamDistance = "team-distance";
  public const string TeamDistanceTwice = "team-distance-twice";
  public const string TeamRacerTwice = "team-racer-twice";
  public const string TeamMoves = "team-moves";
  public const string NoSuchRace = "no-such-race";
  public const string StyleUnknown = "style-unknown";

  /// <summary>
  /// The Form, Unknown, Own and Stale code set shown here appears again for partners and for
  /// coaches, each with its own prefix.
  /// </summary>
  public const string FriendsOff = "friends-off";
  public const string FriendCareerUnknown = "friend-career-unknown";
  public const string FriendCareerUnchecked = "friend-career-unchecked";
  public const string FriendCareerWaiting = "friend-career-waiting";
  public const string FriendCareerNotOwned = "friend-career-not-owned";
  public const string FriendCareerRewound = "friend-career-rewound";
  public const string FriendRacerRemoved = "friend-racer-removed";
  public const string FriendRacerSpecies = "friend-racer-species";
  public const string FriendMoves = "friend-moves";
  public const string FriendCourse = "friend-course";
  public const string FriendCodeForm = "friend-code-form";
  public const string FriendCodeUnknown = "friend-code-unknown";
  public const string FriendCodeOwn = "friend-code-own";
  public const string FriendCodeStale = "friend-code-stale";
  public const string FriendRacesFullToday = "friend-races-full-today";
  public const string NoSuchFriendRace = "no-such-friend-race";

  // Partners — someone else's team, borrowed.
  public const string PartnersOff = "partners-off";
  public const string PartnerNoCollection = "partner-no-collection";
  public const string PartnerNotOwned = "partner-not-owned";
  public const string PartnerCodeForm = "partner-code-form";
  public const string PartnerCodeUnknown = "partner-code-unknown";
  public const string PartnerCodeOwn = "partner-code-own";
  public const string PartnerCodeStale = "partner-code-stale";
  public const string PartnerLoansFullToday = "partner-loans-full-today";

  // Coaches — someone else's racer, borrowed, with lessons.
  public const string CoachesOff = "coaches-off";
  public const string CoachNoCollection = "coach-no-collection";
  public const string CoachNotOwned = "coach-not-owned";
  public const string CoachNotChecked = "coach-not-checked";
  public const string CoachLessonsBad = "coach-lessons-bad";
  public const string CoachCodeForm = "coach-code-form";
  public const string CoachCodeUnknown = "coach-code-unknown";
  public const string CoachCodeOwn = "coach-code-own";
  public const string CoachCodeStale = "coach-code-stale";
  public const string CoachLoansFullToday = "coach-loans-full-today";

  // Live races — rooms, hosts and the race itself.
  public const string LiveOff = "live-off";
  /// <summary>
  /// Live codes start with "live-", except NoSuchLiveRace at the end of the group.
  /// </summary>
  public const string LiveUpdate = "live-update";
  public const string LiveFull = "live-full";
  public const string LiveCodeForm = "live-code-form";
  public const string LiveRoomUnknown = "live-room-unknown";
  public const string LiveRoomFull = "live-room-full";
  public const string LiveRemoved = "live-removed";
  public const string LiveNotHost = "live-not-host";
  public const string LiveNotReady = "live-not-ready";
  public const string LiveNoRacers = "live-no-racers";
  public const string LiveRacing = "live-racing";
  public const string LiveNoRoom = "live-no-room";
  public const string LiveElsewhere = "live-elsewhere";
  public const string LiveRestart = "live-restart";
  /// <summary>
  /// This code follows the "no-such-" pattern of NoSuchRace and NoSuchFriendRace rather than the
  /// "live-" prefix of its group.
  /// </summary>
  public const string NoSuchLiveRace = "no-such-live-race";
}
