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
	private VisualElement AddMatchRuleRow(VisualElement parent, Dictionary<string, Toggle> outToggles, Func<string, bool> initialValue, Action<string, bool> onChanged)
	{
		VisualElement visualElement = new VisualElement();
		visualElement.style.flexDirection = FlexDirection.Row;
		visualElement.style.flexWrap = Wrap.Wrap;
		visualElement.style.alignItems = Align.Center;
		visualElement.style.marginTop = 6f;
		parent.Add(visualElement);
		(string, string, string)[] matchRuleOptions = MatchRuleOptions;
		for (int num = 0; num < matchRuleOptions.Length; num++)
		{
			var (id, label, info) = matchRuleOptions[num];
			VisualElement visualElement2 = new VisualElement();
			visualElement2.style.flexDirection = FlexDirection.Row;
			visualElement2.style.alignItems = Align.Center;
			visualElement2.style.marginRight = 14f;
			visualElement.Add(visualElement2);
			Toggle toggle = new(T(label))
			{
				value = initialValue(id)
			};
			visualElement2.Add(toggle);
			// Per-iteration copies keep each callback bound to its own rule.
			string text = id;
			toggle.RegisterValueChangedCallback(delegate (ChangeEvent<bool> e)
			{
				onChanged?.Invoke(text, e.newValue);
			});
			string labelKey = label;
			string infoKey = info;
			IconButton(visualElement2, LobbyIcon("info"), T(labelKey), delegate
			{
				ShowRuleInfo(labelKey, infoKey);
			}, compact: true);
			if (outToggles != null)
			{
				// If an id appears more than once, the last toggle built for it replaces the
				// earlier one.
				outToggles[text] = toggle;
			}
		}
		return visualElement;
	}

	private void RoomRuleBadges(VisualElement parent, bool jacoby, bool holland, bool beavers)
	{
		// No badges are shown when the match has no special rules.
		if (!jacoby && !holland && !beavers)
		{
			return;
		}
		(string, string, string)[] matchRuleOptions = MatchRuleOptions;
		for (int num = 0; num < matchRuleOptions.Length; num++)
		{
			var (id, labelKey, _) = matchRuleOptions[num];
			// Any id other than "jacoby" or "holland" is read as the beavers flag, so each entry
			// in MatchRuleOptions must be one of these three rules.
			if (!(id == "jacoby" ? jacoby : id == "holland" ? holland : beavers))
			{
				continue;
			}
			Label label = OnlineLabel((id == "jacoby") ? "J" : ((id == "holland") ? "H" : "B/R"));
			label.style.marginTop = 0f;
			label.style.marginRight = 4f;
			label.style.fontSize = 10f;
			label.style.color = new StyleColor(new Color(0.41568628f, 0.67058825f, 0.9764706f));
			AttachTooltip(label, T(labelKey));
			parent.Add(label);
		}
	}

	private void ShowRuleInfo(string titleKey, string bodyKey)
	{
		VisualElement visualElement = NestedDialog(T(titleKey));
		Label label = OnlineLabel(T(bodyKey));
		label.style.whiteSpace = WhiteSpace.Normal;
		visualElement.Add(label);
		Button(visualElement, T("OK"), CloseNested);
	}

	private void ShowJoinRules(int target, bool jacoby, bool holland, bool beavers, string creatorName, Action confirmJoin)
	{
		// The open dialog is closed before the rules dialog replaces it.
		Close();
		VisualElement visualElement = Dialog(T("Sonderregeln dieser Partie"));
		if (!string.IsNullOrEmpty(creatorName))
		{
			visualElement.Add(OnlineLabel(creatorName + " · " + O("lobby.4") + ": " + target.ToString()));
		}
		visualElement.Add(OnlineLabel(T("Der Ersteller dieser Partie hat folgende Sonderregeln festgelegt:")));
		(string, string, string)[] matchRuleOptions = MatchRuleOptions;
		for (int num = 0; num < matchRuleOptions.Length; num++)
		{
			var (id, label, info) = matchRuleOptions[num];
			// Same mapping as in RoomRuleBadges: ids other than "jacoby" and "holland" fall
			// through to beavers.
			bool flag = ((id == "jacoby") ? jacoby : ((id == "holland") ? holland : beavers));
			VisualElement visualElement2 = new VisualElement();
			visualElement2.style.flexDirection = FlexDirection.Row;
			visualElement2.style.alignItems = Align.Center;
			visualElement2.style.marginTop = 4f;
			visualElement.Add(visualElement2);
			visualElement2.Add(OnlineLabel((flag ? "✓ " : "– ") + T(label)));
			string labelKey = label;
			string infoKey = info;
			IconButton(visualElement2, LobbyIcon("info"), T(labelKey), delegate
			{
				ShowRuleInfo(labelKey, infoKey);
			}, compact: true);
		}
		VisualElement visualElement3 = new VisualElement();
		visualElement3.style.flexDirection = FlexDirection.Row;
		visualElement3.style.marginTop = 12f;
		visualElement.Add(visualElement3);
		Button(visualElement3, O("lobby.9"), delegate
		{
			// The dialog closes before the join runs, so confirmJoin may open its own screen.
			Close();
			confirmJoin();
		});
		Button(visualElement3, T("Abbrechen"), ShowLobby);
	}

	private Label OnlineLabel(string text)
	{
		Label label = new(text);
		// Rich text is off so player names and server text are shown literally.
		label.enableRichText = false;
		label.style.whiteSpace = WhiteSpace.Normal;
		label.style.marginTop = 5f;
		return label;
	}

	private void SaveAccess(string token)
	{
		this.accessToken = token;
		// accessSaved starts as whatever persistence OnlineAccess reports. It is cleared only when
		// saving fails with an IO or permission error, and the token still stays in memory for
		// this session.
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
		// Textures are loaded lazily and in order, so any gaps below the index are filled too.
		// Index 0 loads "avatar01" and index 9 loads "avatar10".
		while (avatarTextures.Count <= index)
		{
			int count = avatarTextures.Count;
			Texture2D texture2D = new(2, 2, TextureFormat.RGBA32, mipChain: false);
			ImageConversion.LoadImage(texture2D, Resources.Load<TextAsset>("Avatars/avatar" + (count + 1).ToString("00")).bytes);
			texture2D.filterMode = FilterMode.Bilinear;
			avatarTextures.Add(texture2D);
		}
		return avatarTextures[index];
	}

	private int MatchAvatarIndex(string avatarData)
	{
		// Empty or missing data means no avatar has been chosen.
		if (string.IsNullOrEmpty(avatarData))
		{
			return -1;
		}
		for (int i = 0; i < AvatarCount; i++)
		{
			// Each avatar is re-encoded to PNG and compared as a data URI. This costs one encode
			// per candidate, and the method returns -1 when nothing matches.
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
		VisualElement visualElement = Dialog(O("avatar"));
		visualElement.style.maxWidth = 1000f;
		modal.style.backgroundColor = new Color(0.055f, 0.065f, 0.075f, 1f);
		modalCloseAction = delegate
		{
			Close();
			completed();
		};
		VisualElement visualElement2 = new VisualElement();
		visualElement2.style.flexDirection = FlexDirection.Row;
		visualElement2.style.flexWrap = Wrap.Wrap;
		visualElement2.style.justifyContent = Justify.Center;
		visualElement.Add(visualElement2);
		// All 50 avatars are loaded here, one button each.
		for (int i = 0; i < 50; i++)
		{
			// Each click handler gets its own copy of the loop index.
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
			// The current choice gets a thicker border in the accent colour.
			bool flag = i == avatarChoice;
			button.style.borderLeftWidth = (flag ? 3 : 1);
			button.style.borderRightWidth = (flag ? 3 : 1);
			button.style.borderTopWidth = (flag ? 3 : 1);
			button.style.borderBottomWidth = (flag ? 3 : 1);
			Color value = (flag ? new Color(0.41568628f, 0.67058825f, 0.9764706f) : new Color(0.26666668f, 0.32156864f, 0.4f));
			button.style.borderLeftColor = value;
			button.style.borderRightColor = value;
			button.style.borderTopColor = value;
			button.style.borderBottomColor = value;
			button.style.backgroundImage = new StyleBackground(Avatar(i));
			visualElement2.Add(button);
		}
		Button(visualElement, "Schließen", delegate
		{
			Close();
			completed();
		});
	}

	/// <summary>
	/// The screen is refreshed first, then control returns to the room, the lobby, the add-account
	/// cancel, or onboarding, in that order of precedence.
	/// </summary>
	private void CloseSettings()
	{
		Close();
		Refresh();
		if (onlineRoom != null)
		{
			// Setting this to zero makes the next poll of the room due at once.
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
		string text = rawToken?.Trim();
		// The trimmed code must be exactly 64 hex characters. A null input stays null after the
		// trim.
		if (!Protocol.Hex(text, 64))
		{
			onError?.Invoke(O("invalid"));
			return;
		}
		// The token is stored before the "me" request and is not reset on this path if the reply
		// is rejected.
		this.accessToken = text;
		SendOnline("me", null, delegate(Reply r)
		{
			// The profile is accepted only with a 32-character hex id; anything else is thrown as
			// a format error before any state changes.
			if (r.profile == null || !Protocol.Hex(r.profile.id, 32))
			{
				throw new FormatException("Invalid profile.");
			}
			onlineProfile = r.profile;
			onlineAuthenticated = true;
			RememberProfile();
			// The token is saved only after the server has returned a valid profile.
			SaveAccess(accessToken);
			// Clearing the previous account makes CloseSettings stop routing to CancelAddAccount
			// once this sign-in has succeeded.
			previousAccountToken = null;
			previousAccountProfile = null;
			onSuccess();
		}, false);
	}

	private void ShowAddExistingAccount()
	{
		VisualElement visualElement = NestedDialog(T("Vorhandenes Konto hinzufügen"));
		visualElement.Add(OnlineLabel(O("secretInfo")));
		TextField textField = new(O("secret"))
		{
			isPasswordField = true,
			maxLength = 64
		};
		TextField addToken = textField;
		addToken.Q("unity-text-input")?.AddToClassList("sgb-literal-ltr");
		visualElement.Add(addToken);
		Label addError = OnlineLabel("");
		addError.style.color = new StyleColor(new Color(1f, 0.45f, 0.35f));
		visualElement.Add(addError);
		VisualElement visualElement2 = new VisualElement();
		visualElement2.style.flexDirection = FlexDirection.Row;
		visualElement2.style.marginTop = 8f;
		visualElement.Add(visualElement2);
		Button(visualElement2, T("Hinzufügen"), delegate
		{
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
		Button(visualElement2, T("Abbrechen"), CloseNested);
	}
}
