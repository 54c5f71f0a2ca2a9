/*
 * Builds the UI Toolkit pieces for optional match rules (a toggle row, compact badges, a
 * confirmation before joining a room), the avatar picker, and sign-in with an existing access
 * token. Avatar textures load lazily into the shared avatarTextures list, and both the picker and
 * MatchAvatarIndex read from it. Sign-in sets accessToken, sends a "me" request, and only after a
 * valid profile arrives does it mark the session authenticated and persist the token through
 * SaveAccess. The dialogs call Close or CloseNested before opening another view or running a
 * caller's callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleBackgammon.Online;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
namespace SimpleBackgammon.Prototype;

public sealed partial class Prototype : MonoBehaviour
{
	/// <summary>
	/// Adds one toggle plus info button for each entry in MatchRuleOptions. initialValue is called
	/// once per rule while the row is built. Toggles are stored in outToggles by rule id, so a
	/// repeated id keeps the later toggle. onChanged may be null.
	/// </summary>
	private VisualElement AddMatchRuleRow(VisualElement parent, Dictionary<string, Toggle> outToggles, Func<string, bool> initialValue, Action<string, bool> onChanged)
	{
		VisualElement row = new VisualElement();
		row.style.flexDirection = FlexDirection.Row;
		row.style.flexWrap = Wrap.Wrap;
		row.style.alignItems = Align.Center;
		row.style.marginTop = 6f;
		parent.Add(row);
		foreach (var (id, label, info) in MatchRuleOptions)
		{
			VisualElement rule = new VisualElement();
			rule.style.flexDirection = FlexDirection.Row;
			rule.style.alignItems = Align.Center;
			rule.style.marginRight = 14f;
			row.Add(rule);
			Toggle toggle = new(T(label))
			{
				value = initialValue(id)
			};
			rule.Add(toggle);
			toggle.RegisterValueChangedCallback(delegate (ChangeEvent<bool> e)
			{
				onChanged?.Invoke(id, e.newValue);
			});
			IconButton(rule, LobbyIcon("info"), T(label), delegate
			{
				ShowRuleInfo(label, info);
			}, compact: true);
			// outToggles is optional; callers that only need change callbacks pass null.
			if (outToggles != null)
			{
				outToggles[id] = toggle;
			}
		}
		return row;
	}

	private void RoomRuleBadges(VisualElement parent, bool jacoby, bool holland, bool beavers)
	{
		// Nothing is added when no rule is active.
		if (!jacoby && !holland && !beavers)
		{
			return;
		}
		foreach (var (id, labelKey, _) in MatchRuleOptions)
		{
			// Any id other than "jacoby" or "holland" takes the beavers flag.
			if (!(id == "jacoby" ? jacoby : id == "holland" ? holland : beavers))
			{
				continue;
			}
			Label label = OnlineLabel(id == "jacoby" ? "J" : id == "holland" ? "H" : "B/R");
			label.style.marginTop = 0f;
			label.style.marginRight = 4f;
			label.style.fontSize = 10f;
			label.style.color = new Color(0.41568628f, 0.67058825f, 0.9764706f);
			AttachTooltip(label, T(labelKey));
			parent.Add(label);
		}
	}

	private void ShowRuleInfo(string titleKey, string bodyKey)
	{
		VisualElement panel = NestedDialog(T(titleKey));
		Label label = OnlineLabel(T(bodyKey));
		label.style.whiteSpace = WhiteSpace.Normal;
		panel.Add(label);
		Button(panel, T("OK"), CloseNested);
	}

	/// <summary>
	/// Replaces the current dialog with a list of every rule, marked with a check or a dash.
	/// Confirming runs confirmJoin, and cancelling returns to the lobby.
	/// </summary>
	private void ShowJoinRules(int target, bool jacoby, bool holland, bool beavers, string creatorName, Action confirmJoin)
	{
		Close();
		VisualElement panel = Dialog(T("Sonderregeln dieser Partie"));
		// The creator line is shown only when a name is given.
		if (!string.IsNullOrEmpty(creatorName))
		{
			panel.Add(OnlineLabel(creatorName + " · " + O("lobby.4") + ": " + target));
		}
		panel.Add(OnlineLabel(T("Der Ersteller dieser Partie hat folgende Sonderregeln festgelegt:")));
		foreach (var (id, label, info) in MatchRuleOptions)
		{
			bool active = id == "jacoby" ? jacoby : id == "holland" ? holland : beavers;
			VisualElement rule = new VisualElement();
			rule.style.flexDirection = FlexDirection.Row;
			rule.style.alignItems = Align.Center;
			rule.style.marginTop = 4f;
			panel.Add(rule);
			rule.Add(OnlineLabel((active ? "✓ " : "– ") + T(label)));
			IconButton(rule, LobbyIcon("info"), T(label), delegate
			{
				ShowRuleInfo(label, info);
			}, compact: true);
		}
		VisualElement buttons = new VisualElement();
		buttons.style.flexDirection = FlexDirection.Row;
		buttons.style.marginTop = 12f;
		panel.Add(buttons);
		Button(buttons, O("lobby.9"), delegate
		{
			// Close runs before confirmJoin, so the join callback starts with this dialog already
			// closed.
			Close();
			confirmJoin();
		});
		Button(buttons, T("Abbrechen"), ShowLobby);
	}

	private Label OnlineLabel(string text)
	{
		Label label = new(text);
		// With rich text off, any markup in the text is shown literally.
		label.enableRichText = false;
		label.style.whiteSpace = WhiteSpace.Normal;
		label.style.marginTop = 5f;
		return label;
	}

	private void SaveAccess(string token)
	{
		// accessToken is set even if saving fails. accessSaved starts from OnlineAccess.Persistent
		// and drops to false only on IO or access errors. Other exceptions propagate.
		accessToken = token;
		accessSaved = OnlineAccess.Persistent;
		try
		{
			OnlineAccess.Save(token);
		}
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
		{
			accessSaved = false;
			Debug.LogWarning("Online access is available for this session only.");
		}
	}

	private Texture2D Avatar(int index)
	{
		// Loads every missing texture up to index, in order. For example, index 2 with an empty
		// cache loads avatar01, avatar02 and avatar03. The 2x2 size is only a placeholder until
		// LoadImage replaces it.
		while (avatarTextures.Count <= index)
		{
			Texture2D texture = new(2, 2, TextureFormat.RGBA32, mipChain: false);
			texture.LoadImage(Resources.Load<TextAsset>("Avatars/avatar" + (avatarTextures.Count + 1).ToString("00")).bytes);
			texture.filterMode = FilterMode.Bilinear;
			avatarTextures.Add(texture);
		}
		return avatarTextures[index];
	}

	/// <summary>
	/// Finds the avatar whose PNG data URI equals avatarData exactly, re-encoding avatars 0 to
	/// AvatarCount−1 (and loading any not yet cached). Returns -1 for null, empty or unmatched
	/// data.
	/// </summary>
	private int MatchAvatarIndex(string avatarData)
	{
		if (string.IsNullOrEmpty(avatarData))
		{
			return -1;
		}
		for (int i = 0; i < AvatarCount; i++)
		{
			if (avatarData == "data:image/png;base64," + Convert.ToBase64String(Avatar(i).EncodeToPNG()))
			{
				return i;
			}
		}
		return -1;
	}
	private void ShowAvatars(Action completed)
	{
		Close();
		onlineLobbyVisible = false;
		VisualElement panel = Dialog(O("avatar"));
		panel.style.maxWidth = 1000f;
		modal.style.backgroundColor = new Color(0.055f, 0.065f, 0.075f, 1f);
		// Closing the modal this way also calls completed, just as picking an avatar or pressing
		// the close button does.
		modalCloseAction = delegate
		{
			Close();
			completed();
		};
		VisualElement grid = new VisualElement();
		grid.style.flexDirection = FlexDirection.Row;
		grid.style.flexWrap = Wrap.Wrap;
		grid.style.justifyContent = Justify.Center;
		panel.Add(grid);
		// All avatars are loaded here, one button each.
		for (int i = 0; i < AvatarCount; i++)
		{
			// Copies i because the for loop has a single shared variable. Without the copy, every
			// click would see AvatarCount.
			int pick = i;
			Button button = new Button(delegate
			{
				avatarChoice = pick;
				avatarChanged = true;
				Close();
				completed();
			});
			button.style.width = 48f;
			button.style.height = 48f;
			button.style.flexShrink = 0f;
			button.style.paddingLeft = 0f;
			button.style.paddingRight = 0f;
			button.style.paddingTop = 0f;
			button.style.paddingBottom = 0f;
			button.style.marginLeft = 3f;
			button.style.marginRight = 3f;
			button.style.marginTop = 3f;
			button.style.marginBottom = 3f;
			button.style.backgroundColor = new Color(0.07450981f, 0.09803922f, 0.13333334f);
			button.style.borderTopLeftRadius = 4f;
			button.style.borderTopRightRadius = 4f;
			button.style.borderBottomLeftRadius = 4f;
			button.style.borderBottomRightRadius = 4f;
			// The current choice gets a 3-pixel highlighted border, and the other buttons get 1
			// pixel.
			bool current = i == avatarChoice;
			button.style.borderLeftWidth = current ? 3 : 1;
			button.style.borderRightWidth = current ? 3 : 1;
			button.style.borderTopWidth = current ? 3 : 1;
			button.style.borderBottomWidth = current ? 3 : 1;
			Color border = current ? new Color(0.41568628f, 0.67058825f, 0.9764706f) : new Color(0.26666668f, 0.32156864f, 0.4f);
			button.style.borderLeftColor = border;
			button.style.borderRightColor = border;
			button.style.borderTopColor = border;
			button.style.borderBottomColor = border;
			button.style.backgroundImage = new StyleBackground(Avatar(i));
			grid.Add(button);
		}
		Button(panel, "Schließen", delegate
		{
			Close();
			completed();
		});
	}

	/// <summary>
	/// Picks where to return after settings, in priority order: an open room gets an immediate
	/// poll, an authenticated user goes to the lobby, an account being added is cancelled, and
	/// otherwise onboarding is declined.
	/// </summary>
	private void CloseSettings()
	{
		Close();
		Refresh();
		if (onlineRoom != null)
		{
			nextOnlinePoll = 0f;
		}
		else if (onlineAuthenticated)
		{
			ShowLobby();
		}
		else if (previousAccountToken != null)
		{
			CancelAddAccount();
		}
		else
		{
			DeclineOnlineOnboarding();
		}
	}

	private void SignInWithToken(string rawToken, Action<string> onError, Action onSuccess)
	{
		// A null input stays null after the null-conditional Trim. The text must pass Protocol.Hex
		// with length 64, which matches the field's 64-character limit.
		string text = rawToken?.Trim();
		if (!Protocol.Hex(text, 64))
		{
			onError?.Invoke(O("invalid"));
			return;
		}
		// Assigned before SendOnline runs, and left in place if the reply is rejected.
		accessToken = text;
		SendOnline("me", null, delegate(Reply r)
		{
			// Throwing here skips every assignment below, so the session stays unauthenticated and
			// the token is not saved.
			if (r.profile == null || !Protocol.Hex(r.profile.id, 32))
			{
				throw new FormatException("Invalid profile.");
			}
			onlineProfile = r.profile;
			onlineAuthenticated = true;
			RememberProfile();
			// The token is saved only after the profile check passes. Clearing the
			// previous-account fields ends the add-account flow that CloseSettings would otherwise
			// cancel.
			SaveAccess(accessToken);
			previousAccountToken = null;
			previousAccountProfile = null;
			onSuccess();
		}, false);
	}

	private void ShowAddExistingAccount()
	{
		VisualElement panel = NestedDialog(T("Vorhandenes Konto hinzufügen"));
		panel.Add(OnlineLabel(O("secretInfo")));
		TextField addToken = new(O("secret"))
		{
			isPasswordField = true,
			maxLength = 64
		};
		// The null-conditional skips styling if the inner input element is not found.
		addToken.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr");
		panel.Add(addToken);
		Label addError = OnlineLabel("");
		addError.style.color = new Color(1f, 0.45f, 0.35f);
		panel.Add(addError);
		VisualElement buttons = new VisualElement();
		buttons.style.flexDirection = FlexDirection.Row;
		buttons.style.marginTop = 8f;
		panel.Add(buttons);
		Button(buttons, T("Hinzufügen"), delegate
		{
			// Errors appear in the red label and the dialog stays open. On success the nested
			// dialog closes and the profile opens on tab 0.
			SignInWithToken(addToken.value, delegate(string err)
			{
				addError.text = err;
			}, delegate
			{
				CloseNested();
				profileTab = 0;
				ShowOnlineProfile();
			});
		});
		Button(buttons, T("Abbrechen"), CloseNested);
	}
}
