/*
 * Builds the bot profile editor and the online sign-in entry points for the prototype screen. The
 * editor keeps its working state in `customBots` and `customBotConfigured`, and saves it with
 * `SaveBots`. After each save it rebuilds the picker's choices. The three sign-in methods pass a
 * token to `SignInWithToken` with the same error and success callbacks. `ImportIdFileForSignIn`
 * downloads an id file and either asks the user to confirm it or hands control back to the
 * caller's normal flow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using static SimpleBackgammon.Presentation.UiText;

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype : MonoBehaviour
    {
        /// <summary>
        /// Picker indices below 5 are standard profiles, and higher ones map to `customBots[index -
        /// 5]`, so index 7 edits `customBots[2]`. The form reads from `original`, which custom
        /// profiles get through `Copy()`.
        /// </summary>
        private void ShowBotProfile(VisualElement contents, DropdownField picker, int index)
        {
            SliderInt Slider(string title, int low, int high, int value)
            {
                var slider = new SliderInt(T(title), low, high, SliderDirection.Horizontal, 0f) { value = value, showInputField = true };
                slider.style.minHeight = 34f; slider.style.maxWidth = 460f; contents.Add(slider);
                return slider;
            }

            // Clear runs first and the direction is applied in a scheduled callback, so the
            // rebuilt children are laid out in the right direction.
            contents.schedule.Execute(() => UiDirection.Apply(contents, RightToLeft));
            contents.Clear();
            bool standard = index < 5;
            var original = standard ? BotProfile.Standard(index) : customBots[index - 5].Copy();
            var info = L(standard ? "Standardprofil – unveränderlich. Auf ein eigenes Profil kopieren, um es anzupassen." : "Eigene Profile werden lokal gespeichert."); info.style.whiteSpace = WhiteSpace.Normal; contents.Add(info);
            var name = new TextField(T("Name")) { value = standard ? T(original.Name) : original.Name, maxLength = 32 }; contents.Add(name);
            var evaluation = new DropdownField(T("Bewertung"), new List<string>{"Ausgewogen","Rennen / PIP","Blockaden / sichere Punkte","Angriff / Schlagen"}.Select(T).ToList(), original.Evaluation, null, null); contents.Add(evaluation); FixPopupHover(evaluation);
            var depth = new DropdownField(T("Vorausschau"), new List<string>{"Eigener Würfelzug","+ gegnerische Antwort","+ nächster eigener Würfelzug"}.Select(T).ToList(), original.Depth, null, null); contents.Add(depth); FixPopupHover(depth);
            var risk=Slider("Risiko: vorsichtig → offensiv",0,100,original.Risk); var doubling=Slider("Doppeln ab eigener Chance (%)",50,100,original.DoubleChance); var delay=Slider("Doppeln nach eigenen Würfen",0,30,original.DoubleAfter); var resignChance=Slider("Aufgeben ab deiner Chance (%)",50,100,original.ResignChance);
            // Standard profiles are read-only, so every input is disabled and no save button is
            // added.
            foreach (var field in new VisualElement[]{name,evaluation,depth,risk,doubling,delay,resignChance}) field.SetEnabled(!standard);
            var note = L("Vorausschau ist zeitlich begrenzt. Chancen sind Schätzwerte. Standards: Doppel bei Stellungswert ≥45 nach 5 Würfen; keine Wartezeit bei 2 Punkten Rückstand. Prozentwerte sind Startwerte für eigene Anpassungen."); note.style.whiteSpace = WhiteSpace.Normal; contents.Add(note);
            if (original.Unfair) { var unfair = L("Unfair: 25 % gezielte Würfe, maximal ein gezielter Pasch je Runde. Natürliche Pasche sind weiter möglich."); unfair.style.whiteSpace = WhiteSpace.Normal; contents.Add(unfair); }
            var feedback = new Label(); feedback.style.whiteSpace = WhiteSpace.Normal; contents.Add(feedback);
            if (!standard) Button(contents,"Profil speichern",()=>{var profile=new BotProfile{Name=name.value.Trim(),Evaluation=evaluation.index,Depth=depth.index,Risk=risk.value,DoubleChance=doubling.value,DoubleAfter=delay.value,ResignChance=resignChance.value};
                // `BaseStandard` survives only when no tuning value differs from `original`;
                // renaming alone keeps it. Any changed number sets it to -1.
                bool changed=profile.Evaluation!=original.Evaluation||profile.Depth!=original.Depth||profile.Risk!=original.Risk||profile.DoubleChance!=original.DoubleChance||profile.DoubleAfter!=original.DoubleAfter||profile.ResignChance!=original.ResignChance;profile.BaseStandard=changed?-1:original.BaseStandard;
                if(!profile.Valid){feedback.text=T("Bitte einen Namen und Werte innerhalb der angegebenen Grenzen eingeben.");return;}
                // `original` becomes the saved profile, so later change checks and copies use the
                // saved values. `SetValueWithoutNotify` restores the selection without raising the
                // picker's change event.
                customBotConfigured[index-5]=true;customBots[index-5]=profile;original=profile.Copy();SaveBots();picker.choices=BotNames().Skip(1).ToList();picker.SetValueWithoutNotify(picker.choices[index]);feedback.text=T("Profil lokal gespeichert.");});
            // The labels are numbered from 1, but `target.index` is zero-based and indexes
            // `customBots` directly.
            var target = new DropdownField(T("Kopieren auf"), customBots.Select((b,i)=>(i+1)+" · "+b.Name).ToList(), 0, null, null); contents.Add(target); FixPopupHover(target);
            // Copies `original`, which holds the loaded or last saved values rather than unsaved
            // edits in the fields. A standard name is stored translated. The panel is then rebuilt
            // for the same index.
            Button(contents,"Zielprofil durch diese Vorlage ersetzen",()=>{customBotConfigured[target.index]=true;customBots[target.index]=original.Copy();if(standard)customBots[target.index].Name=T(original.Name);SaveBots();picker.choices=BotNames().Skip(1).ToList();picker.SetValueWithoutNotify(picker.choices[index]);ShowBotProfile(contents,picker,index);});
        }

        private void SignInWithIdFile(OnlineAccess.IdFileEntry entry, Label error)
        {
            if (onlineBusy) return;
            // On success the dialog closes, the lobby opens and `nextOnlinePoll` is reset to 0f.
            SignInWithToken(entry.Data.token, err => error.text = err, () => { Close(); ShowLobby(); nextOnlinePoll = 0f; });
        }

        private void SignInWithAccount(OnlineAccess.AccountEntry account, Label error)
        {
            if (onlineBusy) return;
            SignInWithToken(account.token, err => error.text = err, () => { Close(); ShowLobby(); nextOnlinePoll = 0f; });
        }

        private void SignInWithEnteredToken(TextField token, Label error)
        {
            SignInWithToken(token.value, err => error.text = err, () => { Close(); ShowLobby(); nextOnlinePoll = 0f; });
        }

        /// <summary>
        /// Coroutine, started by the caller. A failed request or a parse exception leaves `account`
        /// null.
        /// </summary>
        private IEnumerator ImportIdFileForSignIn(string url,Action continueNormalFlow)
        {
            OnlineAccess.IdFilePayload account = null;
            using (var request = UnityWebRequest.Get(url))
            {
                // The download is abandoned after 12 seconds, and a timeout counts as failure like
                // any other error.
                request.timeout = 12; yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success) { try { account = JsonUtility.FromJson<OnlineAccess.IdFilePayload>(request.downloadHandler.text); } catch (Exception e) { Debug.LogWarning("Id file import: " + e.Message); } }
            }
            // The confirm dialog only appears when the token passes `Protocol.Hex(token, 64)`;
            // otherwise the caller's flow continues at once. `continueNormalFlow` is forwarded to
            // the dialog so it can resume that flow.
            if (account == null || !Protocol.Hex(account.token, 64)) continueNormalFlow();
            else ShowIdFileImportConfirm(account, continueNormalFlow);
        }
    }
}
