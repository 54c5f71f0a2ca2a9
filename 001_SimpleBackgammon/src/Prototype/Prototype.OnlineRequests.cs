/*
 * Runs the online side of the backgammon client in Unity. It posts JSON actions to one fixed HTTPS
 * endpoint from coroutines, and a single busy flag plus an epoch counter let only one request run
 * and drop stale replies. Successful replies go to per-call callbacks that update room, profile
 * and poll-timer state. The dialogs for ending, closing or saving an online match all lead to
 * ForgetOnlineRoom, which clears the room and returns to the lobby. OnEnable loads settings,
 * creates the match and UI panel, and loads the stored token before deciding whether to enter
 * online mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
namespace SimpleBackgammon.Prototype{public sealed partial class Prototype:MonoBehaviour{
 /// <summary>
 /// Shows the partner-closed dialog once per room: the key room+"/closed" is kept in
 /// closedShownFor, so later polls that still report IsClosed return early. Watchers and decided
 /// matches skip it.
 /// </summary>
 void HandleMatchClosed(Reply reply){
  if(onlineWatching||!reply.IsClosed||match.Winner!=0)return;
  string key=onlineRoom+"/closed";if(closedShownFor==key)return;closedShownFor=key;if(modal!=null)Close();
  // With modalCloseAction set to ForgetOnlineRoom, dismissing the dialog any other way also leaves
  // the room, just as OK does.
  VisualElement layout=Dialog(T("Partie beendet"));modalCloseAction=ForgetOnlineRoom;
  layout.Add(L("Dein Mitspieler hat die Partie abgebrochen."));
  Button(layout,"OK",ForgetOnlineRoom);
 }
 /// <summary>
 /// Both buttons end in FinishOnlineRoom, so the room closes whether or not the recording is saved.
 /// Saving runs before FinishOnlineRoom is called.
 /// </summary>
 void ShowTrainingSavePrompt(){
  if(modal!=null)Close();
  string result=OnlineName(match.Winner)+T(" hat gewonnen")+" · "+UiText.Ltr($"{match.WhiteScore}:{match.BlackScore}");
  VisualElement layout=Dialog(result);modalCloseAction=null;
  layout.Add(OnlineLabel(T("Diese Partie zu Trainingszwecken speichern?")));
  Button(layout,"Speichern",()=>{SaveOnlineRecording();FinishOnlineRoom();});
  Button(layout,"Nicht speichern",FinishOnlineRoom);
 }
 void SaveOnlineRecording(){
  // The invariant-culture stamp with hyphens keeps colons out of the name and does not vary with
  // locale. Only IO and access errors are caught and logged; other exceptions propagate.
  try{SaveRecording("Online "+DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss",CultureInfo.InvariantCulture),ExportRecording());}
  catch(Exception error)when(error is IOException||error is UnauthorizedAccessException){Debug.LogWarning("Recording could not be saved: "+error.Message);}
 }
 /// <summary>
 /// Checks run in order: nothing happens while a dialog or request is open, watchers send unwatch,
 /// closed or decided matches finish directly, and only a live match asks for confirmation before
 /// abort.
 /// </summary>
 void EndOnlineDialog(){
  if(modal!=null||onlineBusy)return;
  if(onlineWatching){SendOnline("unwatch",Fields("roomId",onlineRoom),_=>ForgetOnlineRoom(),false);return;}
  if(onlineState?.IsClosed==true||match.Winner!=0){FinishOnlineRoom();return;}
  VisualElement layout=Dialog("Partie beenden?");
  layout.Add(L("Die Partie wird für beide Spieler beendet. Es werden keine zusätzlichen Punkte vergeben."));
  Button(layout,"Partie beenden",()=>{Close();SendOnline("abort",Fields("roomId",onlineRoom),_=>ForgetOnlineRoom(),false);});
  Button(layout,"Weiterspielen",Close);
 }
 /// <summary>
 /// Sends abort only for a joined, live, non-watched room; every other case just forgets the room
 /// locally. After abort, ForgetOnlineRoom runs only on a successful reply, because failures return
 /// before complete is called.
 /// </summary>
 void FinishOnlineRoom(){
  if(onlineRoom==null||onlineState==null||onlineState.IsClosed||onlineWatching){ForgetOnlineRoom();return;}
  Close();SendOnline("abort",Fields("roomId",onlineRoom),_=>ForgetOnlineRoom(),false);
 }
 /// <summary>
 /// Clears all room state and the persisted room key, then sets nextOnlinePoll to 0 so the lobby
 /// polls at once.
 /// </summary>
 void ForgetOnlineRoom(){
  onlineRoom=null;onlineState=null;onlineWatching=false;onlineInvite=null;shownOffer=null;eloShownFor=null;
  PlayerPrefs.DeleteKey("sgb.online.room");PlayerPrefs.Save();
  Close();ShowLobby();nextOnlinePoll=0;
 }
 /// <summary>
 /// Serialises one wire value: null, bool, int or string; any other type throws. Strings are
 /// escaped by JsonUtility through a JsonText wrapper, and the Substring removes the wrapper. For
 /// "a", ToJson gives {"value":"a"} (13 chars), and Substring(9,3) yields "a" with its quotes.
 /// </summary>
 static string JsonValue(object value){
  if(value==null)return "null";if(value is bool b)return b?"true":"false";
  if(value is int integer)return integer.ToString(CultureInfo.InvariantCulture);
  if(value is not string text)throw new ArgumentException("Unsupported wire value.");
  string json=JsonUtility.ToJson(new JsonText{value=text});return json.Substring(9,json.Length-10);
 }
 /// <summary>
 /// The call is dropped, and no callback runs, when a request is already in flight or online mode
 /// is off. Capturing onlineEpoch lets CancelOnlineRequest invalidate this call.
 /// </summary>
 void SendOnline(string action,Dictionary<string,object> fields,Action<Reply> complete,bool quiet=false){
  if(onlineBusy||!OnlineMode)return;onlineBusy=true;Refresh();
  StartCoroutine(OnlineCall(action,fields??new Dictionary<string,object>(),complete,quiet,onlineEpoch));
 }
 IEnumerator OnlineCall(string action,Dictionary<string,object> fields,Action<Reply> complete,bool quiet,int epoch){
  // The endpoint must be an absolute https URI on one of two allowed hosts, with the exact API
  // path, the default port and no user info. Otherwise the call fails as a network error before
  // anything is sent.
  if(!Uri.TryCreate(onlineEndpoint,UriKind.Absolute,out Uri endpoint)||endpoint.Scheme!="https"||
   (endpoint.Host!="bgserver.example"&&endpoint.Host!="www.bgserver.example")||endpoint.AbsolutePath!="/bg/server/api.php"||
   !endpoint.IsDefaultPort||!string.IsNullOrEmpty(endpoint.UserInfo)){onlineBusy=false;OnlineError("network");yield break;}
  // These keys are written into the caller's dictionary. Register is the only action sent without
  // the token.
  fields["action"]=action;if(action!="register")fields["accessToken"]=accessToken;
  // The body is a flat JSON object; dictionary keys cannot repeat, so each field appears once.
  string body="{"+string.Join(",",fields.Select(p=>JsonValue(p.Key)+":"+JsonValue(p.Value)))+"}";
  using(UnityWebRequest request=new UnityWebRequest(onlineEndpoint,UnityWebRequest.kHttpVerbPOST)){
   onlineRequest=request;request.uploadHandler=new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
   request.downloadHandler=new DownloadHandlerBuffer();request.SetRequestHeader("Content-Type","application/json");
   // Twelve-second timeout, and redirects are not followed.
   request.timeout=12;request.redirectLimit=0;
   request.SetRequestHeader("User-Agent","SimpleBackgammon/3.0 (NativeClient)");
   // The bearer header is added only when Protocol.Hex accepts the token with 64; the body carries
   // the token for every non-register action either way.
   if(Protocol.Hex(accessToken,64)&&action!="register")request.SetRequestHeader("Authorization","Bearer "+accessToken);
   // If CancelOnlineRequest ran meanwhile, the epochs differ and the reply is ignored; the cancel
   // has already reset the busy state.
   yield return request.SendWebRequest();if(epoch!=onlineEpoch)yield break;
   // Polling resumes 3 s later in the lobby and 1.5 s later in a room; the failure checks below
   // may override this.
   onlineBusy=false;onlineRequest=null;nextOnlinePoll=Time.unscaledTime+(onlineRoom==null?3:1.5f);
   Reply response=null;
   // Bodies over 8388608 bytes (8 MiB) are not parsed and count as no response; malformed JSON
   // also leaves response null through the caught ArgumentException.
   if(request.downloadHandler.data!=null&&request.downloadHandler.data.Length<=8388608)
    try{response=JsonUtility.FromJson<Reply>(request.downloadHandler.text);}catch(ArgumentException){}
   // A transport failure, an unparsed reply or a non-empty error field all take this path. The
   // checks below run in order, and later ones can overwrite nextOnlinePoll set by earlier ones.
   if(request.result!=UnityWebRequest.Result.Success||response==null||!string.IsNullOrEmpty(response.error)){
    onlineHealthy=false;string key=request.responseCode==0?"network":Protocol.ErrorKey(request.responseCode,response?.code,response?.error);
    // A 401 stops polling for good by setting an infinite next poll time.
    if(request.responseCode==401){onlineAuthenticated=false;nextOnlinePoll=float.PositiveInfinity;}
    // While restoring, a 401 on "me" with one of these two server messages restarts onboarding
    // instead of showing an error.
    if(action=="me"&&restoringOnline&&request.responseCode==401&&
     (response?.error=="Profilzugang ungültig."||response?.error=="Profil-Anmeldung erforderlich."))
    {RestartOnboarding();yield break;}
    // A 409 forces an immediate next poll.
    if(request.responseCode==409){nextOnlinePoll=0;onlineHealthy=false;}
    if(response?.code=="INACTIVITY_BAN"){onlineBan=response.bannedUntil;key="blocked";}
    // A 429 backs off for 15 seconds.
    if(request.responseCode==429)nextOnlinePoll=Time.unscaledTime+15;
    // For state or watch, a 404 or one of these two access messages means the room is gone, so it
    // is forgotten and notFound is shown.
    if((action=="state"||action=="watch")&&(request.responseCode==404||response?.error=="Kein Zugriff auf diese Partie."||
     response?.error=="Private Partien erlauben keine Zuschauer.")){ForgetOnlineRoom();OnlineError("notFound");yield break;}
    Debug.LogWarning("Online request failed: "+action+" HTTP "+request.responseCode);OnlineError(key);yield break;}
   onlineHealthy=true;onlineNotice=null;
   // onlineHealthy is already true when complete runs. Only these parse-type exceptions from the
   // callback are caught and turned into requestFailed; others propagate out of the coroutine.
   try{complete(response);}catch(Exception ex)when(ex is ArgumentException||ex is FormatException||ex is InvalidDataException||ex is InvalidOperationException){
    onlineHealthy=false;OnlineError("requestFailed");Debug.LogWarning("Invalid online response: "+ex.GetType().Name);}
   Refresh();
 }}
 /// <summary>
 /// The epoch is bumped before Abort so the pending coroutine discards whatever SendWebRequest
 /// yields.
 /// </summary>
 void CancelOnlineRequest(){onlineEpoch++;onlineRequest?.Abort();onlineRequest=null;onlineBusy=false;}
 void ShowFlagLicense(){Close();
  VisualElement layout=Dialog(T("Verwendete Länderflaggen"));Label text=L("Lädt…");
  text.style.whiteSpace=WhiteSpace.Normal;layout.Add(text);
  Button(layout,"Schließen",()=>{Close();ShowOnlineProfile();});
  // The callback writes only while the label is still attached, so a dialog that has already
  // closed is left untouched.
  StartCoroutine(FetchLicenseText("https://www.bgserver.example/bg/FLAG-ICONS-LICENSE.txt",r=>{if(text.parent!=null)text.text=r;}));
 }
 IEnumerator FetchLicenseText(string url,Action<string> complete){
  // Uses the same scheme and host rule as the API endpoint, without the path check; a rejected
  // address is reported through the callback together with the URL.
  if(!Uri.TryCreate(url,UriKind.Absolute,out Uri address)||address.Scheme!="https"||
   (address.Host!="bgserver.example"&&address.Host!="www.bgserver.example")){complete(T("Ungültige Adresse.")+" ("+url+")");yield break;}
  using(UnityWebRequest request=UnityWebRequest.Get(url)){request.timeout=12;
   request.SetRequestHeader("User-Agent","SimpleBackgammon/3.0 (NativeClient)");yield return request.SendWebRequest();
   complete(request.result==UnityWebRequest.Result.Success?request.downloadHandler.text:T("Lizenztext konnte nicht geladen werden.")+" ("+url+")");
  }}
 void TryImportIdFile(Action continueNormalFlow){
  string url=Application.absoluteURL;
  // Only a page URL that contains ".sbgid" (case-insensitive) and differs from the last handled
  // one starts an import; otherwise the normal flow continues at once.
  if(string.IsNullOrEmpty(url)||url==handledImportUrl||url.IndexOf(".sbgid",StringComparison.OrdinalIgnoreCase)<0){continueNormalFlow();return;}
  // handledImportUrl is stored first, so the same URL does not import twice.
  handledImportUrl=url;StartCoroutine(ImportIdFileForSignIn(url,continueNormalFlow));
 }
 void ShowIdFileImportConfirm(OnlineAccess.IdFilePayload payload,Action continueNormalFlow){
  Close();VisualElement layout=Dialog(T("Spieler-ID-Datei gefunden"));modalCloseAction=null;
  // Shows the name with the code in parentheses, or only the code when the name is empty.
  string player=string.IsNullOrEmpty(payload.name)?payload.code:payload.name+" ("+payload.code+")";
  layout.Add(OnlineLabel(T("Mit dieser Spieler-ID-Datei anmelden?")+" "+player));
  layout.Add(OnlineLabel(T("Ein bereits auf diesem Gerät angemeldeter Zugang wird dabei ersetzt.")));
  Label error=OnlineLabel("");error.style.color=new Color(1,.45f,.35f);layout.Add(error);
  VisualElement row=new VisualElement();row.style.flexDirection=FlexDirection.Row;row.style.marginTop=8;layout.Add(row);
  // The import is offered at the start, before online mode, which the sign-in request needs.
  Button(row,O("signIn"),()=>{if(onlineBusy)return;onlineMode=true;SignInWithToken(payload.token,r=>error.text=r,()=>
   {Close();ShowLobby();nextOnlinePoll=0;});});
  Button(row,T("Abbrechen"),()=>{Close();continueNormalFlow();});
 }
 void PlayerStatus(VisualElement row,Profile player){
  // An explicit status wins. Otherwise a playing player with a watch room is public, one without a
  // watch room is private, and a non-playing player is unknown.
  string state=player.status ?? (player.playing?string.IsNullOrEmpty(player.watchRoom)?"private":"public":"unknown");
  VisualElement status=new VisualElement();status.AddToClassList("sgb-player-status");row.Add(status);
  VisualElement dot=new VisualElement();dot.AddToClassList("sgb-status-dot");status.Add(dot);
  // Unrecognised states keep this grey dot and the unknown tooltip.
  Color color=new Color(.5f,.55f,.6f);string key="statusUnknown";
  switch(state){
   case"available":color=new Color(.25f,.8f,.45f);key="statusAvailable";break;
   case"invited":color=new Color(.98f,.83f,.22f);key="statusInvited";break;
   case"public":color=new Color(1,.53f,.16f);key="statusPublic";break;
   case"private":color=new Color(.96f,.27f,.29f);key="statusPrivate";break;
  }
  dot.style.backgroundColor=color;AttachTooltip(status,O(key));
 }
 Label PlayerCell(VisualElement parent,string text,string css){
  Label label=OnlineLabel(text);label.AddToClassList(css);parent.Add(label);return label;
 }
 void ShowPlayerChallenge(Profile player){
  Close();onlineLobbyVisible=false;VisualElement layout=Dialog(O("challenge")+" · "+player.name);
  profileMessage=OnlineLabel("");profileMessage.style.color=new Color(1,.4f,.35f);layout.Add(profileMessage);
  VisualElement create=new VisualElement();create.AddToClassList("sgb-create-row");layout.Add(create);
  Label target=OnlineLabel(O("lobby.4"));target.AddToClassList("sgb-create-label");create.Add(target);
  IntegerField score=new IntegerField{value=PreferredTarget()};score.AddToClassList("sgb-create-target");
  create.Add(score);score.RegisterValueChangedCallback(v=>{
   // Clamps to 1–99. Typing 150 saves 99 and writes 99 back, which fires this callback again with
   // an in-range value.
   int value=Mathf.Clamp(v.newValue,1,99);SavePreferredTarget(value);
   if(value!=v.newValue)score.value=value;
  });
  Dictionary<string,Toggle> ruleToggles=new Dictionary<string,Toggle>();
  AddMatchRuleRow(layout,ruleToggles,RulePreference,SaveRulePreference);
  VisualElement actions=new VisualElement();actions.style.flexDirection=FlexDirection.Row;actions.style.flexWrap=Wrap.Wrap;
  layout.Add(actions);
  // The two buttons share one handler; choice becomes the trainingMode flag.
  foreach(bool choice in new[]{true,false})
   Button(actions,O(choice?"lobby.18":"lobby.19"),()=>{
    // Returns silently unless the rule row created all three toggles.
    if(!ruleToggles.TryGetValue("beavers",out Toggle beaverToggle)||!ruleToggles.TryGetValue("holland",out Toggle hollandToggle)||
     !ruleToggles.TryGetValue("jacoby",out Toggle jacobyToggle))return;
    // Beavers go out only in the true variant, and Holland is forced off while beavers is on. With
    // choice false and all three toggles set: beavers false, holland true, jacoby true.
    bool beavers=choice&&beaverToggle.value,holland=!beavers&&hollandToggle.value,jacoby=jacobyToggle.value;
    Close();
    SendOnline("challenge",Fields("opponentId",player.id,"targetScore",score.value,
     "trainingMode",choice,"jacoby",jacoby,"holland",holland,"beavers",beavers),
     _=>nextOnlinePoll=0);
   });
  Button(layout,"Abbrechen",Close);
 }
 void SyncCountry(){
  CountryEntry entry=SelectedCountry();
  // Sends only when authenticated, idle, a country is selected and it differs from the profile's.
  // A reply profile, when present, replaces the cached one.
  if(!onlineAuthenticated||onlineBusy||entry==null||onlineProfile?.country==entry.Code)return;
  SendOnline("country",Fields("country",entry.Code),r=>{if(r.profile!=null)onlineProfile=r.profile;},false);
 }
 void ShowIdSharing(){
  if(!OnlineActive||onlineWatching||onlineBusy)return;Close();
  VisualElement layout=Dialog(O("shareId"));layout.Add(OnlineLabel(O("shareIdInfo")));
  // visible reads idShared from the player's own entry in the room's profile list; the button
  // sends the opposite value.
  bool visible=onlineState.profiles?.FirstOrDefault(p=>p.id==onlineProfile?.id)?.idShared==true;
  Button(layout,O(visible?"hideId":"shareId"),()=>{Close();OnlineCommand("shareId",Fields("accept",!visible));});
  Button(layout,"Abbrechen",Close);
 }
 void RefreshIdSharing(){
  if(shareIdButton==null)return;
  // Shown only in an active, non-watched online game while the player's own ID is not yet visible.
  shareIdButton.style.display=OnlineActive&&!onlineWatching&&onlineProfile?.idVisible!=true?DisplayStyle.Flex:DisplayStyle.None;
  shareIdButton.SetEnabled(!onlineBusy);
 }
 Board board=>match.Board;
 /// <summary>
 /// Offline, player 1 is "you" against the bot or White otherwise; the other side is ProfileName
 /// against the bot or Black.
 /// </summary>
 string Name(int player)=>!OnlineMode?player==1?T(UseBot?"Du":"Weiß"):UseBot?ProfileName:T("Schwarz"):OnlineName(player);
 string WinnerText(int player)=>UseBot?T(player==1?"Du hast gewonnen":"BOT hat gewonnen"):Name(player)+T(" hat gewonnen");
 /// <summary>
 /// Level 2 maps to Gammon, 1 to Normal and any other value to Backgammon.
 /// </summary>
 static string Level(int level)=>level==2?"Gammon":level==1?T("Normal"):"Backgammon";
 /// <summary>
 /// Fewer than 5 decisions here, or fewer than 3 games below, show a dash instead of a number.
 /// </summary>
 static string PrText(float pr,int decisions)=>decisions<5?"–":pr.ToString("0.0");
 static string ReliabilityText(float reliability,int games)=>games<3?"–":UiText.Ltr(Mathf.RoundToInt(reliability)+"%");
 /// <summary>
 /// Settings load before the match is created because the target score and rules come from them. On
 /// mobile only the landscape rotations stay enabled.
 /// </summary>
 void OnEnable(){LoadSettings();LoadBots();LoadAutoSettings();if(Application.isMobilePlatform){Screen.autorotateToPortrait=false;Screen.autorotateToPortraitUpsideDown=false;
  Screen.autorotateToLandscapeLeft=true;Screen.autorotateToLandscapeRight=true;Screen.orientation=ScreenOrientation.AutoRotation;}
  // ??= keeps an existing match when the component is enabled again.
  match??=Match.Start(PreferredTarget(),RulePreference("jacoby"),RulePreference("holland"),RulePreference("beavers"));
  PanelSettings template=Resources.Load<PanelSettings>("PanelSettings");
  // Changes apply to a copy of the loaded PanelSettings; a blank instance is created when the
  // resource is missing.
  settings=template!=null?Instantiate(template):ScriptableObject.CreateInstance<PanelSettings>();
  settings.scaleMode=PanelScaleMode.ConstantPixelSize;ApplyUiScale();
  settings.themeStyleSheet=Resources.Load<ThemeStyleSheet>("BackgammonTheme");
  document=GetComponent<UIDocument>();if(document==null)document=gameObject.AddComponent<UIDocument>();
  document.enabled=true;document.panelSettings=settings;root=document.rootVisualElement;PrepareFonts();
  root.RegisterCallback<GeometryChangedEvent>(_=>Fit());BuildInterface();
  accessToken=accessToken??OnlineAccess.Load();
  // The lambda is the continuation: it enters online mode when the token passes the format check
  // or the skip preference is unset, and it runs at once when no import applies.
  TryImportIdFile(()=>{if(Protocol.Hex(accessToken,64)||PlayerPrefs.GetInt("sgb.online.skip",0)==0)EnterOnline();});
 }
 void BuildInterface(){
  // References to modal and compactBottomBar are dropped because their elements are rebuilt.
  root.Clear();modal=null;compactBottomBar=null;CreateTooltipOverlay();root.AddToClassList("sgb-app");
  root.style.flexGrow=1;root.style.backgroundColor=new Color(.055f,.065f,.08f);root.style.color=new Color(.88f,.9f,.94f);root.style.fontSize=14;ApplyUiFont();
  VisualElement header=new VisualElement();header.style.flexDirection=FlexDirection.Row;header.style.flexWrap=Wrap.Wrap;
  status=new Label{style={unityFontStyleAndWeight=FontStyle.Bold,flexGrow=1}};header.Add(status);
  modeLabel=new Label{style={color=new Color(.65f,.72f,.67f)}};header.Add(modeLabel);root.Add(header);
  view=new BoardView{PointClicked=ChoosePoint,CheckerDoubleClicked=QuickMove,DieClicked=value=>{if(!Playing)return;die=die==value?0:value;Refresh();},RollClicked=Roll,EndClicked=End};
  view.ApplyTheme(theme);
  VisualElement side=new VisualElement();side.AddToClassList("sgb-control-panel");
  if(SmallScreen())BuildCompactControlPanel(side);else BuildStandardControlPanel(side);
  BuildPlayArea(view,side);if(compactBottomBar!=null)root.Add(compactBottomBar);
  hint=new Label{style={whiteSpace=WhiteSpace.Normal,color=new Color(.72f,.8f,.74f)}};hint.AddToClassList("sgb-hint");root.Add(hint);
  // Turns off rich text on every label created so far; labels added later are not covered by this
  // pass.
  root.Query<Label>().ForEach(label=>label.enableRichText=false);
  UiDirection.Apply(root,UiText.RightToLeft);Fit();Refresh();
 }
 static float ScreenDiagonalInches(){
  float dpi=Screen.dpi;
  // With unknown DPI, mobile returns 0, which counts as small, and other platforms return 999,
  // which counts as large. At 96 dpi, 1920×1080 is 20×11.25 in, about 22.9 in diagonal, so it is
  // not small.
  if(dpi<=0)return Application.isMobilePlatform?0:999;
  float width=Screen.width/dpi,height=Screen.height/dpi;return Mathf.Sqrt(width*width+height*height);
 }
 static bool SmallScreen()=>ScreenDiagonalInches()<15;
}}
