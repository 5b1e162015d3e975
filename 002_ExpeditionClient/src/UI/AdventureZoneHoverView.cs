/*
 * Builds and drives a parchment popup placed beside a hovered map zone or the daily boss marker.
 * Initialize creates the background, icon, three text lines and button copies, then hides the
 * popup. Show or ShowBoss fills in the text and reveals it, and RenderActions sets the buttons and
 * their explicit navigation. Position runs again every LateUpdate, sizing the panel to the heading
 * and keeping it inside its parent. Pointer events and selection inside the popup feed HoldsFocus,
 * and Hide clears this state.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI {
public sealed class AdventureZoneHoverView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler{
    TextMeshProUGUI heading,level,state;
    public string ZoneKey { get; private set; }
    public string Heading => heading == null ? string.Empty : heading.text;
    public string Availability => state == null ? string.Empty : state.text;
    Vector2 fallbackPoint;RectTransform origin;Image regionIcon;Button startButton,shopButton,backButton;
    public Button StartButton => startButton;
    public Button ShopButton => shopButton;
    public Button BackButton => backButton;
    public bool PointerFocused { get; private set; }
    public bool PointerMode { get; set; }
    /// <summary>
    /// Hovering always counts as focus; outside pointer mode, a selected object inside the popup
    /// also counts.
    /// </summary>
    public bool HoldsFocus => PointerFocused || (!PointerMode && EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(transform));
    public event Action StartRequested,ShopRequested,BackRequested;
    /// <summary>
    /// Must run before Show, ShowBoss or Position, because they use the labels and icon created
    /// here. The popup is pivoted at its parent's top-left, so all positions are downward offsets
    /// from that corner.
    /// </summary>
    public void Initialize(TMP_FontAsset font,Button startTemplate,Button shopTemplate,Button backTemplate){
     var image=gameObject.AddComponent<Image>();image.color=new Color(.93f,.79f,.55f,.98f);image.raycastTarget=true;
     gameObject.AddComponent<AdventureParchmentSurface>();
     var rectangle=(RectTransform)transform;rectangle.pivot=rectangle.anchorMin=rectangle.anchorMax=new Vector2(0,1);rectangle.sizeDelta=new Vector2(286,86);rectangle.anchoredPosition=new Vector2(12,-12);
     regionIcon=new GameObject("RegionIcon",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image)).GetComponent<Image>();regionIcon.transform.SetParent(transform,false);regionIcon.raycastTarget=false;regionIcon.preserveAspect=true;regionIcon.rectTransform.anchorMin=regionIcon.rectTransform.anchorMax=new Vector2(0,1);regionIcon.rectTransform.anchoredPosition=new Vector2(34,-40);regionIcon.rectTransform.sizeDelta=new Vector2(48,48);
     heading=Text("Name",font,16,new Vector2(66,-10),new Vector2(-12,-36));heading.fontStyle=FontStyles.Bold;heading.textWrappingMode=TextWrappingModes.Normal;
     level=Text("Level",font,13,new Vector2(12,-38),new Vector2(-12,-57));state=Text("State",font,14,new Vector2(12,-58),new Vector2(-12,-77));
     // A null template yields a null button, so every later use checks for null.
     startButton=CopyControl(startTemplate,"StartAdventure",()=>StartRequested?.Invoke());shopButton=CopyControl(shopTemplate,"BossRewards",()=>ShopRequested?.Invoke());backButton=CopyControl(backTemplate,"BackToMap",()=>BackRequested?.Invoke());
     // Ends inactive, so the popup appears only after Show or ShowBoss.
     if(shopButton!=null)shopButton.GetComponentInChildren<TextMeshProUGUI>(true).text=UiText.Get("dailyboss.rewards.caption","Boss rewards");gameObject.SetActive(false);
    }
    /// <summary>
    /// Replaces the clone's click listeners with the given event raiser and sets ignoreLayout so no
    /// parent layout group overrides PlaceControl.
    /// </summary>
    Button CopyControl(Button template,string name,UnityEngine.Events.UnityAction action){if(template==null)return null;var copy=Instantiate(template,transform);copy.name=name;FantasyUiTheme.FitControlCaption(copy);copy.onClick.RemoveAllListeners();copy.onClick.AddListener(action);var layout=copy.GetComponent<LayoutElement>();if(layout!=null)layout.ignoreLayout=true;copy.gameObject.SetActive(true);return copy;}
    public void RenderActions(bool canStart,bool showShop,bool canShop){
     // Navigation is explicit, so the gamepad moves only among these buttons. With the shop shown,
     // start moves right to shop (only if the shop is usable) and down to back; without it, start
     // moves right to back.
     if(startButton!=null){startButton.interactable=canStart;startButton.GetComponentInChildren<TextMeshProUGUI>(true).text=UiText.Get("adventure.start.caption","Start adventure");var startNavigation=startButton.navigation;startNavigation.mode=Navigation.Mode.Explicit;startNavigation.selectOnRight=showShop?(canShop?(Selectable)shopButton:null):backButton;startNavigation.selectOnDown=showShop?backButton:null;startButton.navigation=startNavigation;}
     // Shop moves left only to a usable start, and down to back.
     if(shopButton!=null){shopButton.gameObject.SetActive(showShop);shopButton.GetComponentInChildren<TextMeshProUGUI>(true).text=UiText.Get("dailyboss.rewards.caption","Boss rewards");shopButton.interactable=canShop;var shopNavigation=shopButton.navigation;shopNavigation.mode=Navigation.Mode.Explicit;shopNavigation.selectOnLeft=canStart?(Selectable)startButton:null;shopNavigation.selectOnDown=backButton;shopButton.navigation=shopNavigation;}
     // Back moves left to start only in the two-button row; with the shop shown, up goes to start
     // if usable, otherwise to the shop if usable.
     if(backButton!=null){backButton.GetComponentInChildren<TextMeshProUGUI>(true).text=UiText.Get("static.adventurepage.destinationdrawer.backtomapbutton.label","Back to map");var backNavigation=backButton.navigation;backNavigation.mode=Navigation.Mode.Explicit;backNavigation.selectOnLeft=(!showShop&&canStart)?(Selectable)startButton:null;backNavigation.selectOnUp=showShop?(canStart?(Selectable)startButton:(canShop?(Selectable)shopButton:null)):null;backButton.navigation=backNavigation;}
     // The shop's visibility changes the panel height and button rows, so layout is redone.
     Position();
    }
    /// <summary>
    /// Returns false while inactive; the parent canvas camera may be null, which suits overlay
    /// canvases.
    /// </summary>
    public bool ContainsPointer(Vector2 point){return gameObject.activeInHierarchy&&RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform,point,GetComponentInParent<Canvas>()?.worldCamera);}    public void OnPointerEnter(PointerEventData data){PointerFocused=true;}
    public void OnPointerExit(PointerEventData data){PointerFocused=false;}
    /// <summary>
    /// minimum holds the left inset and top offset, and maximum holds the right inset and bottom
    /// offset. So (12,-38),(-12,-57) gives a 19-unit line inset 12 units on each side.
    /// </summary>
    TextMeshProUGUI Text(string name,TMP_FontAsset font,float size,Vector2 minimum,Vector2 maximum){var text=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer),typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();text.transform.SetParent(transform,false);text.font=font;text.fontSize=size;text.color=new Color(.16f,.1f,.05f);text.raycastTarget=false;text.rectTransform.anchorMin=new Vector2(0,1);text.rectTransform.anchorMax=Vector2.one;text.rectTransform.offsetMin=new Vector2(minimum.x,maximum.y);text.rectTransform.offsetMax=new Vector2(maximum.x,minimum.y);return text;}
    public void Show(AdventureZoneDefinition zone,int heroLevel,Vector2 point,RectTransform marker=null){
     // point is a normalized 0..1 map position, used only when no marker is given.
     fallbackPoint=point;origin=marker;ZoneKey=zone.key;gameObject.SetActive(true);transform.SetAsLastSibling();
     level.alignment=state.alignment=heading.alignment=TextAlignmentOptions.Left;
     heading.text=zone.label;level.text=UiText.Get("adventure.hover.levels","Level {0}–{1}",zone.min_level,zone.max_level);
     // A low hero level takes priority, then inactive zones read Rotating, then can_enter chooses
     // Active or Unavailable.
     state.text=heroLevel<zone.min_level?UiText.Get("adventure.state.locked","Locked"):(!zone.active?UiText.Get("adventure.state.rotating","Rotating"):(zone.can_enter?UiText.Get("adventure.state.active","Active"):UiText.Get("adventure.state.unavailable","Unavailable")));
     state.color=heroLevel<zone.min_level?new Color(.36f,.32f,.28f):(!zone.active?new Color(.43f,.29f,.1f):new Color(.16f,.35f,.13f));state.fontStyle=FontStyles.Bold;
     var presentation=AdventureMapPresentation.For(GetComponentInParent<AdventurePageView>()?.Catalog);
     var fallback=presentation?.Region(zone.key);var kit=presentation?.tilemapField==null?null:Core.ClientContent.Load<AdventureTileKit>("QuaveZo/MapPresentation/Tilemap/Kits/"+presentation.tilemapField.VisualKit(zone.key,zone.key));
     // Tries the sprite-map artwork first, then the kit's first landmark, then the region
     // illustration. With no sprite the icon is hidden, which narrows the text inset in Position.
     regionIcon.sprite=presentation?.spriteMapField?.Zone(zone.key)?.artwork??(kit!=null&&kit.landmarks!=null&&kit.landmarks.Length>0?kit.landmarks[0]:(fallback==null?null:Core.ClientContent.Load<Sprite>(fallback.illustration)));regionIcon.enabled=regionIcon.sprite!=null;
     Position();
    }

    public void ShowBoss(DailyBossDestination boss, int heroLevel, Vector2 point, RectTransform marker){
     // Position checks this reserved key to centre the popup under the marker.
     fallbackPoint=point;origin=marker;ZoneKey="__daily_boss__";
     heading.text=boss.label;level.text=UiText.Get("dailyboss.caption.level","Daily Boss · Level {0}",boss.min_level);
     // Locked applies when the boss is not unlocked or the level is too low; after that, claimed
     // outranks available.
     state.text=!boss.unlocked||heroLevel<boss.min_level?UiText.Get("adventure.state.locked","Locked"):(boss.claimed?UiText.Get("dailyboss.state.claimed","Claimed today"):(boss.available?UiText.Get("dailyboss.state.available","Available"):UiText.Get("adventure.state.unavailable","Unavailable")));
     state.color=new Color(.33f,.16f,.4f);state.fontStyle=FontStyles.Bold;
     heading.alignment=level.alignment=state.alignment=TextAlignmentOptions.Center;regionIcon.enabled=false;gameObject.SetActive(true);transform.SetAsLastSibling();Position();
    }
    /// <summary>
    /// Runs every frame so the popup follows markers that move or resize.
    /// </summary>
    void LateUpdate(){Position();}
    void Position(){
     // Skips layout while the parent is 40 units or smaller in either dimension.
     var area=transform.parent as RectTransform;var rectangle=(RectTransform)transform;if(area.rect.width<=40||area.rect.height<=40)return;
     // Width is capped at 310 and leaves 10 units on each side in narrower parents.
     float width=Mathf.Min(310,area.rect.width-20);const float gap=6;const float edge=12;
     float iconInset=regionIcon.enabled?66:12;
     // A wrapped heading grows from a minimum of 24, and every line below shifts down by that
     // amount.
     float titleHeight=Mathf.Max(24,heading.GetPreferredValues(heading.text,width-iconInset-edge,0).y);
     bool showsShop=shopButton!=null&&shopButton.gameObject.activeSelf;
     bool stacksControls=showsShop&&backButton!=null;
     // For example, a one-line title with all three buttons gives 24+156=180; without the shop it
     // gives 134.
     rectangle.sizeDelta=new Vector2(width,titleHeight+(stacksControls?156:110));
     heading.rectTransform.offsetMin=new Vector2(iconInset,-10-titleHeight);
     level.rectTransform.offsetMin=new Vector2(iconInset,-31-titleHeight);level.rectTransform.offsetMax=new Vector2(-12,-12-titleHeight);
     state.rectTransform.offsetMin=new Vector2(iconInset,-51-titleHeight);state.rectTransform.offsetMax=new Vector2(-12,-32-titleHeight);
     // With the shop shown, start and shop sit in an upper row at 56 above back at 10. Otherwise
     // start and back share one row split at 55%: at width 310, start spans 12–170.5 and back
     // spans 176.5–298.
     float primaryBottom=stacksControls?56:10;
     float primaryRight=showsShop||backButton!=null?width*.55f:width-edge;
     PlaceControl(startButton,edge,primaryRight,primaryBottom);
     if(showsShop)PlaceControl(shopButton,primaryRight+gap,width-edge,primaryBottom);
     PlaceControl(backButton,stacksControls?edge:primaryRight+gap,width-edge,10);
     // While hovered, the popup keeps its place and is only clamped 10 units inside the parent, so
     // it does not move away from the pointer.
     if(PointerFocused)rectangle.anchoredPosition=new Vector2(Mathf.Clamp(rectangle.anchoredPosition.x,10,area.rect.width-width-10),Mathf.Clamp(rectangle.anchoredPosition.y,-area.rect.height+rectangle.rect.height+10,-10));
     else{var anchor=origin!=null?(Vector2)area.InverseTransformPoint(origin.TransformPoint(origin.rect.center)):new Vector2((fallbackPoint.x-.5f)*area.rect.width,(fallbackPoint.y-.5f)*area.rect.height);
      bool anchorsToBoss=ZoneKey=="__daily_boss__";
      // For the boss, the normalized point is mapped inside the marker's parent rectangle instead.
      if(anchorsToBoss&&origin!=null&&origin.parent is RectTransform mapArea)anchor=(Vector2)area.InverseTransformPoint(mapArea.TransformPoint(mapArea.rect.min+Vector2.Scale(fallbackPoint,mapArea.rect.size)));
      // Zones open on the side away from the parent's centre, 24 units out and vertically centred
      // on the anchor. The boss popup is centred horizontally with its top 24 units below the
      // anchor.
      float x=anchorsToBoss?anchor.x-width*.5f:(anchor.x>area.rect.center.x?anchor.x-rectangle.rect.width-24:anchor.x+24);float y=anchor.y+(anchorsToBoss?-24:rectangle.rect.height*.5f);
      // Converts to top-left anchored offsets and keeps a 10-unit margin from the parent's edges.
      rectangle.anchoredPosition=new Vector2(Mathf.Clamp(x-area.rect.xMin,10,area.rect.width-rectangle.rect.width-10),Mathf.Clamp(y-area.rect.yMax,-area.rect.height+rectangle.rect.height+10,-10));}
    }
    /// <summary>
    /// Buttons are anchored at the popup's bottom-left, always 38 tall, and span from left to
    /// right.
    /// </summary>
    static void PlaceControl(Button button,float left,float right,float bottom){if(button==null)return;var rectangle=(RectTransform)button.transform;rectangle.anchorMin=rectangle.anchorMax=Vector2.zero;rectangle.pivot=Vector2.zero;rectangle.anchoredPosition=new Vector2(left,bottom);rectangle.sizeDelta=new Vector2(right-left,38);}
    /// <summary>
    /// Selection inside the popup is cleared first so focus does not stay on a deactivated button.
    /// Resetting ZoneKey and PointerFocused makes HoldsFocus and callers treat the popup as closed.
    /// </summary>
    public void Hide(){var events=EventSystem.current;if(events!=null&&events.currentSelectedGameObject!=null&&events.currentSelectedGameObject.transform.IsChildOf(transform))events.SetSelectedGameObject(null);ZoneKey=null;origin=null;PointerFocused=false;gameObject.SetActive(false);}
}
}
