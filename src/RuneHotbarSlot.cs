/*
 * Wires pointer events on rune hotbar slot objects to static RuneHotbar calls, and runs an in-game
 * scripted check of the rune hotbar. Run must be driven as a Unity coroutine because it yields
 * waits between steps. It binds two rune exemplars from a bag to slots, casts through the native
 * hotbar key, drops and recovers the bag, moves runes between bags and inventories, and clears a
 * binding. After each step it asserts through Check, and at set points it saves screenshots
 * through Capture.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Jotunn.GUI;

namespace RenteNix.Test
{
  /// <summary>
  /// Each slot forwards its own Slot index to RuneHotbar, so one component type serves every slot;
  /// a click passes whether it was the right button, and leaving a slot sends -1 to clear the
  /// hover.
  /// </summary>
  public sealed class RuneHotbarSlot : MonoBehaviour,
      IPointerClickHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler
  {
    /// <summary>
    /// The test finds slots 0 and 3 by this index rather than by child order.
    /// </summary>
    internal int Slot;
    public void OnPointerClick(PointerEventData data) => RuneHotbar.Click(Slot, data.button == PointerEventData.InputButton.Right);
    public void OnDrop(PointerEventData data) => RuneHotbar.BindDragged(Slot);
    public void OnPointerEnter(PointerEventData data) => RuneHotbar.Hover(Slot);
    public void OnPointerExit(PointerEventData data) => RuneHotbar.Hover(-1);
  }

  internal static class RuneHotbarTest
  {
    /// <summary>
    /// A failed condition throws, which ends the coroutine at the first failure; a passing
    /// condition logs a tagged line so passes can be found in the log.
    /// </summary>
    static void Check(bool ok, string description) { if (!ok) throw new System.InvalidOperationException(description); Plugin.instance.InfoLog($"RENTENIX_HOTBAR_ASSERT {description}"); }
    /// <summary>
    /// Overlay canvases are not drawn by a camera render, so they are switched to camera space for
    /// the shot and then switched back.
    /// </summary>
    internal static void Capture(string file)
    {
      Camera cam = Camera.main;
      RenderTexture oldTarget = cam.targetTexture, oldActive = RenderTexture.active;
      // Only root overlay canvases are switched, because nested canvases render with their root.
      Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.isRootCanvas && c.renderMode == RenderMode.ScreenSpaceOverlay).ToArray();
      // Each canvas's camera and plane distance are saved by index so the finally block can
      // restore them pair by pair.
      Camera[] oldCameras = canvases.Select(c => c.worldCamera).ToArray();
      float[] oldPlanes = canvases.Select(c => c.planeDistance).ToArray();
      RenderTexture target = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
      Texture2D image = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
      try
      {
        cam.targetTexture = target;
        // A plane distance of 1 puts the UI just in front of the camera, so the scene does not
        // hide it.
        foreach (Canvas canvas in canvases) { canvas.renderMode = RenderMode.ScreenSpaceCamera; canvas.worldCamera = cam; canvas.planeDistance = 1f; }
        // ForceUpdateCanvases applies the new render mode before Render, and RenderTexture.active
        // must be the target for ReadPixels to read from it.
        Canvas.ForceUpdateCanvases(); cam.Render(); RenderTexture.active = target;
        image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); image.Apply();
        // The PNG goes to an evidence folder next to the game root folder, for example
        // GameRootPath/../evidence/hotbar-active.png.
        File.WriteAllBytes(Path.GetFullPath(Path.Combine(BepInEx.Paths.GameRootPath, "..", "evidence", file)), image.EncodeToPNG());
      }
      finally
      {
        // Restoring to overlay is correct for every canvas here, because the filter kept only
        // overlay canvases.
        for (int i = 0; i < canvases.Length; i++) { canvases[i].renderMode = RenderMode.ScreenSpaceOverlay; canvases[i].worldCamera = oldCameras[i]; canvases[i].planeDistance = oldPlanes[i]; }
        cam.targetTexture = oldTarget; RenderTexture.active = oldActive;
        RenderTexture.ReleaseTemporary(target); Object.Destroy(image); Canvas.ForceUpdateCanvases();
      }
    }

    internal static IEnumerator Run(Player player)
    {
      // Verify shortcuts are bindings to a real bag exemplar, not a duplicated
      // spell count or a favourite slot.
      object right = AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player);
      // Both equipped hand items are saved before any rune is cast, so later checks can prove that
      // the rune hotbar never changed the equipment.
      object left = AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player);
      // A second bag is given now so that a rune can later be moved between two carried bags.
      ItemDrop.ItemData bag = RuneBag.Give(player), anotherBag = RuneBag.Give(player);
      ItemDrop.ItemData first = WindScar.Give(player), second = WindScar.Give(player);
      // Quality 2 is the only thing that tells the two otherwise identical WindScar runes apart
      // until each gets its own identity.
      second.m_quality = 2;
      Check(RuneBag.Open(player, bag), "open bag for binding");
      RuneBag.Contents.MoveItemToThis(player.GetInventory(), first);
      RuneBag.Contents.MoveItemToThis(player.GetInventory(), second);
      // The runes are fetched again from the bag by quality, so every later check compares against
      // the items the bag actually holds.
      first = RuneBag.Contents.GetAllItems().Single(i => i.m_quality == 1);
      second = RuneBag.Contents.GetAllItems().Single(i => i.m_quality == 2);
      // The wait lets the hotbar canvas build before the slot count is asserted.
      yield return new WaitForSeconds(0.4f);
      Check(RuneHotbar.CanvasObject && RuneHotbar.Panel && RuneHotbar.Panel.GetComponentsInChildren<RuneHotbarSlot>().Length == 8, "eight rune slots rendered");
      MethodInfo setup = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
      // The private SetupDragItem call puts the native GUI into the state of dragging this rune,
      // amount 1, without real mouse input.
      setup.Invoke(InventoryGui.instance, new object[] { first, RuneBag.Contents, 1 });
      RuneHotbarSlot slot = RuneHotbar.Panel.GetComponentsInChildren<RuneHotbarSlot>().Single(s => s.Slot == 0);
      RectTransform slotRect = slot.GetComponent<RectTransform>();
      // With a null camera, the screen point of the slot centre is computed as for an overlay
      // canvas.
      PointerEventData hover = new PointerEventData(EventSystem.current) { position = RectTransformUtility.WorldToScreenPoint(null, slotRect.TransformPoint(slotRect.rect.center)) };
      var raycasts = new List<RaycastResult>(); EventSystem.current.RaycastAll(hover, raycasts);
      // Only the first raycast result counts, so the slot must be the topmost target at that
      // point.
      Check(raycasts.Count > 0 && raycasts[0].gameObject.GetComponentInParent<RuneHotbarSlot>() == slot, "blue slot receives pointer above native inventory UI");
      Check(!RectTransformUtility.RectangleContainsScreenPoint(((InventoryGrid)AccessTools.Field(typeof(InventoryGui), "m_playerGrid").GetValue(InventoryGui.instance)).GetComponent<RectTransform>(), hover.position, null), "binding bar does not cover player inventory slots");
      RectTransform playerPanel = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_player").GetValue(InventoryGui.instance),
          bagPanel = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_container").GetValue(InventoryGui.instance);
      Vector3[] playerCorners = new Vector3[4], bagCorners = new Vector3[4], barCorners = new Vector3[4];
      playerPanel.GetWorldCorners(playerCorners); bagPanel.GetWorldCorners(bagCorners); RuneHotbar.Panel.GetWorldCorners(barCorners);
      // GetWorldCorners gives bottom-left at index 0 and top-left at index 1, so the bar's top
      // must lie below the player panel's bottom and its bottom above the bag panel's top.
      Check(barCorners[1].y < playerCorners[0].y && barCorners[0].y > bagCorners[1].y, "rune shortcuts fit between inventory and bag panels");
      // A left click while a rune is being dragged binds that rune, and binding writes the
      // identity key into the rune's custom data.
      ExecuteEvents.Execute(slot.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
      Check(first.m_customData.ContainsKey("RenteNix.RuneIdentity.v1"), "native dragged rune binds through slot click event");
      setup.Invoke(InventoryGui.instance, new object[] { second, RuneBag.Contents, 1 });
      var slot3 = RuneHotbar.Panel.GetComponentsInChildren<RuneHotbarSlot>().Single(s => s.Slot == 3);
      // Slot 3 is bound through the drop handler, so the click path and the drop path are both
      // covered.
      ExecuteEvents.Execute(slot3.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.dropHandler);
      string firstId = first.m_customData["RenteNix.RuneIdentity.v1"], secondId = second.m_customData["RenteNix.RuneIdentity.v1"];
      Check(firstId != secondId && RuneHotbar.Resolve(player, 0) == first && RuneHotbar.Resolve(player, 3) == second, "same spell different exemplars stay in separate slots");
      // Binding must leave both runes in the bag and must not put a copy into the player
      // inventory.
      Check(RuneBag.Contents.GetAllItems().Count == 2 && !player.GetInventory().ContainsItem(first), "binding creates a shortcut without moving or duplicating a rune");
      Check(!RuneHotbar.Toggle(player) && !RuneHotbar.RuneMode, "toggle is blocked while inventory is open");
      RuneHotbar.Refresh(); Capture("hotbar-binding.png");
      RuneBag.Close(); yield return new WaitForSeconds(.3f);
      // The cursor is locked as it would be in normal play once the inventory is closed.
      Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked;
      Check(RuneHotbar.Toggle(player) && RuneHotbar.RuneMode, "toggle switches to rune mode");
      // Full stamina and a cooldown of zero make sure the cast can only be blocked by the hotbar
      // itself.
      player.AddStamina(200); WindScar.NextCast = 0;
      Camera.main.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
      player.SetLookDir(Vector3.up, 0f);
      int casts = WindScar.CastCount;
      MethodInfo use = AccessTools.Method(typeof(Player), "UseHotbarItem");
      // Native hotbar index 1 maps to rune slot 0, which holds the first rune; the cast count must
      // rise by exactly one.
      use.Invoke(player, new object[] { 1 });
      Check(WindScar.CastCount == casts + 1, "native number slot routes to rune inside closed bag");
      Check(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == right && AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) == left, "blue hotbar never activates underlying equipment slot");
      Check(RuneHotbar.Resolve(player, 0).m_customData["RenteNix.RuneIdentity.v1"] == firstId, "identity survives bag save and reload");
      yield return new WaitForSeconds(.1f); RuneHotbar.Tick(); Capture("hotbar-active.png");
      // A cooldown of 0, the current stamina and the cast count are recorded, so the blocked use
      // below can be shown to change none of them.
      WindScar.NextCast = 0; float cooldown = WindScar.NextCast, stamina = player.GetStamina(); casts = WindScar.CastCount;
      // The current drops are listed so the bag dropped next can be found as the only new
      // ItemDrop.
      ItemDrop[] oldDrops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
      Check(player.DropItem(player.GetInventory(), bag, 1), "bound bag drops normally");
      use.Invoke(player, new object[] { 1 });
      Check(RuneHotbar.Resolve(player, 0) == null && WindScar.CastCount == casts && player.GetStamina() == stamina && WindScar.NextCast == cooldown, "drop immediately blocks use without consuming stamina or cooldown");
      Check(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == right, "missing rune never falls through to sword slot");
      RuneHotbar.Refresh(); Capture("hotbar-missing.png");
      ItemDrop bagDrop = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => !oldDrops.Contains(d) && RuneBag.IsBag(d.m_itemData));
      Check(player.Pickup(bagDrop.gameObject, false, false), "recover original bag");
      // The recovered bag is found again as the carried bag that holds the rune with firstId, and
      // bag is reassigned to it.
      bag = player.GetInventory().GetAllItems().Single(i => RuneBag.IsBag(i) && RuneBag.Read(i).GetAllItems().Any(r => r.m_customData.TryGetValue("RenteNix.RuneIdentity.v1", out string id) && id == firstId));
      Check(RuneHotbar.Resolve(player, 0)?.m_customData["RenteNix.RuneIdentity.v1"] == firstId, "recovering same bag reactivates exact exemplar");
      Check(RuneBag.Open(player, bag), "reopen bound bag");
      first = RuneBag.Contents.GetAllItems().Single(i => i.m_customData["RenteNix.RuneIdentity.v1"] == firstId);
      // Only the first rune moves out to the loose inventory; the second stays in the bag with the
      // same spell.
      player.GetInventory().MoveItemToThis(RuneBag.Contents, first); RuneBag.Close();
      Check(RuneHotbar.Resolve(player, 0) == null && RuneHotbar.Resolve(player, 3) != null, "removing one rune blocks only its shortcut, even with same spell still in bag");
      // Cast is called directly too, so the possession rule is checked apart from Resolve.
      Check(!RuneHotbar.Cast(player, 0), "possession check also rejects loose inventory rune");
      first = player.GetInventory().GetAllItems().Single(i => i.m_customData.TryGetValue("RenteNix.RuneIdentity.v1", out string id) && id == firstId);
      Check(RuneBag.Open(player, anotherBag), "open another carried bag");
      RuneBag.Contents.MoveItemToThis(player.GetInventory(), first); RuneBag.Close();
      Check(RuneHotbar.Resolve(player, 0)?.m_customData["RenteNix.RuneIdentity.v1"] == firstId, "moving same exemplar between bags preserves shortcut");
      Check(RuneBag.Open(player, anotherBag), "open duplicate-identity test bag");
      // The clone carries the same identity, so two matching runes exist and Resolve has to return
      // null.
      ItemDrop.ItemData twin = RuneBag.Contents.GetAllItems().Single().Clone(); RuneBag.Contents.AddItem(twin);
      Check(RuneHotbar.Resolve(player, 0) == null, "duplicate identity is unavailable rather than selecting arbitrary copy");
      RuneBag.Contents.RemoveItem(twin); RuneBag.Close();
      Check(RuneHotbar.Resolve(player, 0) != null, "removing duplicate restores unambiguous binding");
      string rune0 = player.m_customData["RenteNix.RuneHotbar.v1.0"];
      // Passing null and then the player simulates a change of character context; the binding
      // stays in the player's custom data under one key per slot.
      RuneHotbar.EnsurePlayer(null); RuneHotbar.EnsurePlayer(player);
      Check(!RuneHotbar.RuneMode && player.m_customData["RenteNix.RuneHotbar.v1.0"] == rune0 && RuneHotbar.Resolve(player, 0) != null, "character context reload restores bindings and defaults to equipment mode");
      // The inventory is saved, encoded as base64 and loaded into a fresh 8 by 4 inventory, and
      // the nested rune identity must survive this round trip.
      ZPackage package = new ZPackage(); player.GetInventory().Save(package);
      Inventory parsed = new Inventory("RuneIdentityProbe", null, 8, 4); parsed.Load(new ZPackage(package.GetBase64()));
      Check(parsed.GetAllItems().Where(RuneBag.IsBag).SelectMany(b => RuneBag.Read(b).GetAllItems()).Any(i => i.m_customData.TryGetValue("RenteNix.RuneIdentity.v1", out string id) && id == firstId), "nested identity survives character inventory serialization");
      Inventory sharedExternal = new Inventory("ExternalChestProbe", null, 8, 4);
      // The bag holding the bound rune leaves the character inventory, so possession fails even
      // though the item still exists.
      sharedExternal.MoveItemToThis(player.GetInventory(), anotherBag);
      Check(RuneHotbar.Resolve(player, 0) == null, "bag transferred out of character inventory disables shortcut");
      ItemDrop.ItemData returnedBag = sharedExternal.GetAllItems().Single();
      player.GetInventory().MoveItemToThis(sharedExternal, returnedBag);
      Check(RuneHotbar.Resolve(player, 0) != null, "returning bag from another inventory restores binding");
      Check(RuneBag.Open(player, bag), "open inventory to remove shortcut");
      // The bag's item count is recorded so the check can prove that clearing the shortcut removes
      // no rune.
      int beforeRemoveCount = RuneBag.Contents.GetAllItems().Count;
      // Slot index 3 still holds the second rune.
      ExecuteEvents.Execute(slot3.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right }, ExecuteEvents.pointerClickHandler);
      // A right click on slot 3 clears only that binding.
      Check(RuneHotbar.Resolve(player, 3) == null && RuneBag.Contents.GetAllItems().Count == beforeRemoveCount, "right click clears shortcut without deleting rune");
      // Rune mode is switched off directly so the last screenshot shows the equipment mode of the
      // bar.
      RuneBag.Close(); RuneHotbar.RuneMode = false; yield return new WaitForSeconds(.5f); RuneHotbar.Tick(); Capture("hotbar-equipment.png");
      // The final tagged line is logged only if every Check before it passed.
      Plugin.instance.InfoLog("RENTENIX_HOTBAR_PASS: UI events, individual identity, bag cast, mode routing, equipment, drop/pickup, removal, bag transfer, duplicates, serialization, character context, menu gate, clear shortcut.");
    }
  }
}
