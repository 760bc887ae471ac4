/*
 * Turns one refused server request into the words shown to the player. The first Of unpacks an
 * ErrorReply into its message, code and arguments and hands them to the second Of. That method
 * looks the code up in Text, a fixed switch that maps each known code to the GameText entry named
 * "server." plus the code. It returns the server's message untouched when there is no code or the
 * code has no case. A frame that is found is filled from the reply's arguments through KeywordArgs
 * and GameTextMarkup. The class keeps no state between calls.
 */
using System.Collections.Generic;
using TorsaTec.Career;
using TorsaTec.Online;

namespace TorsaTec.Game;

// What a refused request says: the game's own wording for the server's code, filled with the
// reply's arguments; a code the game doesn't know, or arguments that don't complete the
// wording, fall back to the server's own words.
public static class ServerWords
{
   /// <summary>The words to show for one refused request.</summary>
   public static string Of(ErrorReply reply) => Of(reply.Error, reply.Code, reply.Args);

   /// <summary>The words out of an error's parts: the server's words, its code, and the
   /// arguments for the game's wording.</summary>
   public static string Of(string said, string code, IReadOnlyDictionary<string, string> args)
   {
      // A null code skips the lookup altogether. Any code with no case in the switch, including a
      // differently spelled or newer one, reaches the default arm and also gives a null frame.
      string frame = code is null ? null : Text(code);
      // The server's message goes back exactly as received, even when it is null or empty, because
      // nothing here replaces it. For example, code "not-listed" with said "Try later" returns
      // "Try later".
      if (frame is null) return said;
      // A fresh bank is built on every call, so arguments from one refused request never carry
      // into the wording of the next.
      var bank = new KeywordArgs();
      // Null arguments count as an empty dictionary, so a frame that needs no arguments can still
      // be filled. Each name is set once, since a dictionary cannot hold the same key twice.
      foreach ((string name, string value) in args ?? new Dictionary<string, string>())
         bank.Set(name, value);
      // Complete is checked before Fill so that a frame is filled only when the bank completes it.
      // Otherwise the server's message is returned instead. For example, "password-short" arriving
      // with an empty argument map gets its game frame only if Complete accepts that frame with no
      // arguments. GameText.Term is passed as Fill's third argument.
      return GameTextMarkup.Complete(frame, bank) ? GameTextMarkup.Fill(frame, bank, GameText.Term)
                                                  : said;
   }

   /// <summary>The game's frame for a refused request, none when the game doesn't know the
   /// code.</summary>
   private static string Text(string code) => code switch
   {
      // The Function: the limit and the paraphrases.
      "too-many-tries" => GameText.Get("server.too-many-tries"),
      "server-error" => GameText.Get("server.server-error"),
      "bad-request" => GameText.Get("server.bad-request"),
      "signed-out" => GameText.Get("server.signed-out"),
      "bad-link-code" => GameText.Get("server.bad-link-code"),
      // ACCOUNTS_PLAN: the passkey sign-in's paths.
      "sign-in-busy" => GameText.Get("server.sign-in-busy"),
      "sign-in-not-offered" => GameText.Get("server.sign-in-not-offered"),
      "sign-in-ended" => GameText.Get("server.sign-in-ended"),
      "sign-in-too-slow" => GameText.Get("server.sign-in-too-slow"),
      "sign-in-cancelled" => GameText.Get("server.sign-in-cancelled"),
      "sign-in-failed" => GameText.Get("server.sign-in-failed"),
      "login-not-found" => GameText.Get("server.login-not-found"),
      "name-not-allowed" => GameText.Get("server.name-not-allowed"),
      "name-locked" => GameText.Get("server.name-locked"),
      "banned" => GameText.Get("server.banned"),
      // The passkey-free paths (AUTH2_PLAN), then the email (AUTH3_PLAN).
      "login-name-bad" => GameText.Get("server.login-name-bad"),
      "login-name-taken" => GameText.Get("server.login-name-taken"),
      "password-short" => GameText.Get("server.password-short"),
      "password-common" => GameText.Get("server.password-common"),
      "password-wrong" => GameText.Get("server.password-wrong"),
      "recovery-code-wrong" => GameText.Get("server.recovery-code-wrong"),
      "password-wait" => GameText.Get("server.password-wait"),
      "has-password" => GameText.Get("server.has-password"),
      "no-password" => GameText.Get("server.no-password"),
      "email-bad" => GameText.Get("server.email-bad"),
      "email-taken" => GameText.Get("server.email-taken"),
      "mail-off" => GameText.Get("server.mail-off"),
      "mail-failed" => GameText.Get("server.mail-failed"),
      "too-many-mails" => GameText.Get("server.too-many-mails"),
      "email-code-wrong" => GameText.Get("server.email-code-wrong"),
      "email-code-ended" => GameText.Get("server.email-code-ended"),
      "no-email" => GameText.Get("server.no-email"),
      // The account-saves' paths (ACCOUNT_SAVES_PLAN).
      "no-such-save" => GameText.Get("server.no-such-save"),
      "save-kind-unknown" => GameText.Get("server.save-kind-unknown"),
      "save-slot-name" => GameText.Get("server.save-slot-name"),
      "save-empty" => GameText.Get("server.save-empty"),
      "save-too-big" => GameText.Get("server.save-too-big"),
      "not-a-career-save" => GameText.Get("server.not-a-career-save"),
      "too-many-saves" => GameText.Get("server.too-many-saves"),
      "saves-too-big-in-all" => GameText.Get("server.saves-too-big-in-all"),
      "no-collection" => GameText.Get("server.no-collection"),
      // The report function's paths (GENERAL_REPORT_ANSWERS_PLAN).
      "report-kind" => GameText.Get("server.report-kind"),
      "report-empty" => GameText.Get("server.report-empty"),
      "report-shot-too-big" => GameText.Get("server.report-shot-too-big"),
      "report-shot-bad" => GameText.Get("server.report-shot-bad"),
      "reports-full-today" => GameText.Get("server.reports-full-today"),
      // The results' paths (RESULTS_SERVER_PLAN).
      "trials-retired" => GameText.Get("server.trials-retired"),
      // The team-trials' paths (TEAM_TRIALS_PLAN).
      "team-trials-off" => GameText.Get("server.team-trials-off"),
      "cup-off" => GameText.Get("server.cup-off"),
      "team-career-unknown" => GameText.Get("server.team-career-unknown"),
      "team-career-unchecked" => GameText.Get("server.team-career-unchecked"),
      "team-career-offline" => GameText.Get("server.team-career-offline"),
      "team-career-waiting" => GameText.Get("server.team-career-waiting"),
      "team-career-not-owned" => GameText.Get("server.team-career-not-owned"),
      "team-career-rewound" => GameText.Get("server.team-career-rewound"),
      "team-racer-removed" => GameText.Get("server.team-racer-removed"),
      "team-racer-species" => GameText.Get("server.team-racer-species"),
      "team-empty" => GameText.Get("server.team-empty"),
      "team-too-many" => GameText.Get("server.team-too-many"),
      "team-distance" => GameText.Get("server.team-distance"),
      "team-distance-twice" => GameText.Get("server.team-distance-twice"),
      "team-racer-twice" => GameText.Get("server.team-racer-twice"),
      "team-moves" => GameText.Get("server.team-moves"),
      "no-such-race" => GameText.Get("server.no-such-race"),
      "style-unknown" => GameText.Get("server.style-unknown"),
      // FRIEND_RACES' paths.
      "friends-off" => GameText.Get("server.friends-off"),
      "friend-career-unknown" => GameText.Get("server.friend-career-unknown"),
      "friend-career-unchecked" => GameText.Get("server.friend-career-unchecked"),
      "friend-career-waiting" => GameText.Get("server.friend-career-waiting"),
      "friend-career-not-owned" => GameText.Get("server.friend-career-not-owned"),
      "friend-career-rewound" => GameText.Get("server.friend-career-rewound"),
      "friend-racer-removed" => GameText.Get("server.friend-racer-removed"),
      "friend-racer-species" => GameText.Get("server.friend-racer-species"),
      "friend-moves" => GameText.Get("server.friend-moves"),
      "friend-course" => GameText.Get("server.friend-course"),
      "friend-code-form" => GameText.Get("server.friend-code-form"),
      "friend-code-unknown" => GameText.Get("server.friend-code-unknown"),
      "friend-code-own" => GameText.Get("server.friend-code-own"),
      "friend-code-stale" => GameText.Get("server.friend-code-stale"),
      "friend-races-full-today" => GameText.Get("server.friend-races-full-today"),
      "no-such-friend-race" => GameText.Get("server.no-such-friend-race"),
      // PARTNERS_PLAN's paths.
      "partners-off" => GameText.Get("server.partners-off"),
      "partner-no-collection" => GameText.Get("server.partner-no-collection"),
      "partner-not-owned" => GameText.Get("server.partner-not-owned"),
      "partner-code-form" => GameText.Get("server.partner-code-form"),
      "partner-code-unknown" => GameText.Get("server.partner-code-unknown"),
      "partner-code-own" => GameText.Get("server.partner-code-own"),
      "partner-code-stale" => GameText.Get("server.partner-code-stale"),
      "partner-loans-full-today" => GameText.Get("server.partner-loans-full-today"),
      // COACH_LEND's paths (COACH_ROLE_PLAN).
      "coaches-off" => GameText.Get("server.coaches-off"),
      "coach-no-collection" => GameText.Get("server.coach-no-collection"),
      "coach-not-owned" => GameText.Get("server.coach-not-owned"),
      "coach-not-checked" => GameText.Get("server.coach-not-checked"),
      "coach-lessons-bad" => GameText.Get("server.coach-lessons-bad"),
      "coach-code-form" => GameText.Get("server.coach-code-form"),
      "coach-code-unknown" => GameText.Get("server.coach-code-unknown"),
      "coach-code-own" => GameText.Get("server.coach-code-own"),
      "coach-code-stale" => GameText.Get("server.coach-code-stale"),
      "coach-loans-full-today" => GameText.Get("server.coach-loans-full-today"),
      // LIVE_RACES' paths.
      "live-off" => GameText.Get("server.live-off"),
      "live-update" => GameText.Get("server.live-update"),
      "live-full" => GameText.Get("server.live-full"),
      "live-code-form" => GameText.Get("server.live-code-form"),
      "live-room-unknown" => GameText.Get("server.live-room-unknown"),
      "live-room-full" => GameText.Get("server.live-room-full"),
      "live-removed" => GameText.Get("server.live-removed"),
      "live-not-host" => GameText.Get("server.live-not-host"),
      "live-not-ready" => GameText.Get("server.live-not-ready"),
      "live-no-racers" => GameText.Get("server.live-no-racers"),
      "live-racing" => GameText.Get("server.live-racing"),
      "live-no-room" => GameText.Get("server.live-no-room"),
      "live-elsewhere" => GameText.Get("server.live-elsewhere"),
      "live-restart" => GameText.Get("server.live-restart"),
      "no-such-live-race" => GameText.Get("server.no-such-live-race"),
      _ => null,
   };
}
