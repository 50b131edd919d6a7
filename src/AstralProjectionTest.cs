/*
 * Casts the spirit-projection spell on the local player and throws on the first failed
 * expectation, logging each pass. Run builds a floating platform with two spawned creatures, then
 * walks through casting and refusal, movement limits, vision and filter settings, each way the
 * projection ends, and looping body audio. It resets the spell's static state (NextCast, config
 * values, EndsAt) before each step that needs it, so later checks depend on the order of earlier
 * ones. A finally block restores the world and the player. When the capture flag is on the command
 * line, Capture runs afterwards and takes one reference screenshot plus one screenshot per vision
 * variant.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.PostProcessing;
using Random = UnityEngine.Random;

namespace RenteNix.Test;

internal static class AstralProjectionTest
{
  /// <summary>
  /// Throws instead of returning false, so the first failure ends the coroutine; because the throw
  /// happens inside Run's try, the finally cleanup still runs as the exception leaves MoveNext.
  /// </summary>
  private static void Check(bool ok, string what)
  {
    if (!ok)
    {
      throw new Exception("ASTRAL_FAIL " + what);
    }

    Plugin.instance.InfoLog("ASTRAL_PASS " + what);
  }

  /// <summary>
  /// Moves both the transform and the rigidbody and zeroes velocity, so the physics step neither
  /// snaps the player back nor carries old motion into the next check.
  /// </summary>
  private static void Place(Player p, Vector3 at)
  {
    p.transform.position = at;
    Rigidbody rb = p.GetComponent<Rigidbody>();
    if (rb)
    {
      rb.position = at;
      rb.linearVelocity = Vector3.zero;
    }
  }

  /// <summary>
  /// Waits n rendered frames when yielded from a Unity coroutine; n = 0 returns at once.
  /// </summary>
  private static IEnumerator Frames(int n)
  {
    for (int i = 0; i < n; i++)
    {
      yield return null;
    }
  }

  /// <summary>
  /// The primitive cube comes with a box collider, so the layer name decides what the spirit and
  /// other physics casts treat it as; scale gives its full size in metres.
  /// </summary>
  private static GameObject Block(string name, Vector3 center, Vector3 size, string layer)
  {
    GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
    go.name = name;
    go.layer = LayerMask.NameToLayer(layer);
    go.transform.position = center;
    go.transform.localScale = size;
    return go;
  }

  private static ZDO Zdo(Player p)
  {
    return NetworkMagic.Data(p);
  }

  /// <summary>
  /// Both conditions must hold: the local emote state and the emote string replicated on the
  /// player's ZDO.
  /// </summary>
  private static bool Kneeling(Player p)
  {
    return p.InEmote() && Zdo(p).GetString(ZDOVars.s_emote, "") == "kneel";
  }

  /// <summary>
  /// Expects Run to have placed the player; writes PNGs into an evidence folder beside the parent
  /// of the LabOverride path's directory.
  /// </summary>
  private static IEnumerator Capture(
    Player p,
    Vector3 deck,
    Vector3 forward,
    Vector3 right,
    Character open
  )
  {
    string folder = Path.Combine(
      Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride),
      "..",
      "evidence"
    );
    // A smaller clear radius than Run's 150 m, since only the two creatures spawned below are
    // needed.
    TestArea.Reset(deck, 60f);
    yield return new WaitForSeconds(0.3f);
    Vector3 body = deck;
    Place(p, body + (Vector3.up * 0.3f));
    yield return new WaitForSeconds(0.5f);
    Vector3 c = p.GetEyePoint();
    // The fixed viewpoint sits 0.5 m above and 1.5 m to the right of the body's eye point.
    Vector3 cam = c + (Vector3.up * 0.5f) + (right * 1.5f);
    TestArea.Spawn(body + (forward * 9f) + (Vector3.up * 0.2f), false);
    // Only the second creature's centre is kept; d points from the viewpoint to it and decides
    // where the wall goes.
    Vector3 d =
      TestArea
        .Spawn(body + (forward * 9f) + (right * 6f) + (Vector3.up * 0.2f), false)
        .GetCenterPoint() - cam;
    // The wall sits 45% of the way along d, so it stands between the viewpoint and the second
    // creature but not in front of the first, which is 6 m to the left.
    Vector3 wallAt = cam + (d * 0.45f);
    GameObject wall = Block(
      "Astral_CaptureWall",
      new Vector3(wallAt.x, deck.y + 2f, wallAt.z),
      new Vector3(4f, 4f, 0.4f),
      "static_solid"
    );
    // Facing the wall along the horizontal part of d puts its 0.4 m thickness across the sight
    // line and its 4 m width across the view.
    wall.transform.rotation = Quaternion.LookRotation(
      Vector3.ProjectOnPlane(d, Vector3.up)
    );
    Material dark = new Material(AstralVision.FindShader())
    {
      color = new Color(0.35f, 0.22f, 0.12f),
    };
    wall.GetComponent<Renderer>().sharedMaterial = dark;
    // Aims between the two creatures (3 m right of centre, 1 m up), so both appear in every shot.
    Vector3 look = body + (forward * 9f) + (right * 3f) + (Vector3.up * 1f) - cam;
    int shot = 0;
    Camera.main.transform.position = cam;
    Camera.main.transform.rotation = Quaternion.LookRotation(look);
    GameCamera gc = GameCamera.instance;
    // The game camera is disabled so it does not overwrite the manually placed main camera during
    // the reference shot.
    gc.enabled = false;
    yield return new WaitForSeconds(1f);
    string refPath = Path.GetFullPath(Path.Combine(folder, $"astral-projection-{++shot}-reference.png"));
    ScreenCapture.CaptureScreenshot(refPath);
    yield return new WaitForSeconds(0.5f);
    // Re-enabled before the casts, because the projection drives this camera itself.
    gc.enabled = true;
    Plugin.instance.InfoLog("ASTRAL_CAPTURE " + refPath);
    (bool, bool, float, string)[] variants =
    [
      (false, false, 1f, "composite-glow-walls-block"),
      (false, true, 1f, "composite-glow-xray"),
      (false, false, 0f, "composite-no-glow"),
      (false, false, 2.5f, "composite-glow-strong"),
      (true, false, 1f, "marker-walls-block"),
    ];
    // Each tuple is (force marker mode, see enemies through walls, glow strength, file label);
    // shots are numbered 2 to 6 after the reference shot 1.
    foreach ((bool marker, bool xray, float glow, string label) in variants)
    {
      AstralVision.ForceMarker = marker;
      AstralProjection.EnemiesThroughWalls.Value = xray;
      AstralProjection.EnemyGlow.Value = glow;
      // Zero cooldown and zero stamina cost let every variant cast again immediately, whatever
      // stamina the player has left.
      AstralProjection.NextCast = 0f;
      AstralProjection.Stamina.Value = 0f;
      if (!AstralProjection.TryCast(p))
      {
        throw new Exception("ASTRAL_FAIL capture cast");
      }

      // Set after the cast so the spirit starts at the reference viewpoint and every image is
      // taken from the same spot.
      AstralProjection.CameraPosition = cam;
      AstralProjection.Face(look);
      yield return new WaitForSeconds(1.5f);
      string path = Path.GetFullPath(
        Path.Combine(folder, $"astral-projection-{++shot}-{label}.png")
      );
      ScreenCapture.CaptureScreenshot(path);
      yield return new WaitForSeconds(0.5f);
      Plugin.instance.InfoLog(
        "ASTRAL_CAPTURE " + path
          + " mode=" + AstralVision.Mode
          + " glow=" + glow
          + " layers=" + AstralVision.GlowLayers
          + " drawn=" + AstralVision.LastDrawn
          + " hostiles=" + AstralVision.LastHostiles
      );
      // Stopped before the next variant so each cast builds its vision from the new settings.
      AstralProjection.Stop("capture");
      yield return new WaitForSeconds(0.3f);
    }

    // Only the settings this method changed are put back; glow goes back to the config default,
    // not to the value seen before.
    AstralProjection.EnemiesThroughWalls.Value = false;
    AstralVision.ForceMarker = false;
    AstralProjection.EnemyGlow.Value = (float)AstralProjection.EnemyGlow.DefaultValue;
    UnityEngine.Object.Destroy(wall);
    UnityEngine.Object.Destroy(dark);
  }

  internal static IEnumerator Run(Player p)
  {
    // Waits up to 10 s for the player to leave an attack, attachment, cutscene or teleport, then
    // continues even if one is still running.
    float deadline = Time.time + 10f;
    while (
      (
        p.InAttack()
        || p.IsAttached()
        || p.InCutscene()
        || p.IsTeleporting()
      )
      && Time.time < deadline
    )
    {
      yield return null;
    }

    Check(AstralProjection.Ready, "registered");
    // Only logs matching prefab names, at most 60 distinct ones; nothing here is checked.
    Plugin.instance.InfoLog(
      "ASTRAL_NATIVE_CANDIDATES "
        + string.Join(
          ",",
          ZNetScene
            .instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)
            .Where(g =>
              g
              && Regex.IsMatch(
                g.name,
                "odin|GP_|eitr|spirit|ghost|wisp|soul|teleport",
                RegexOptions.IgnoreCase
              )
            )
            .Select(g => g.name)
            .Distinct()
            .Take(60)
        )
    );
    GameObject rune = PrefabManager.Instance.GetPrefab(
      "RenteNix_AstralProjectionRune"
    );
    Check(
      rune && RuneHotbar.Supported(rune.GetComponent<ItemDrop>().m_itemData),
      "hotbar support"
    );
    Check(
      RuneBag.Accepts(rune.GetComponent<ItemDrop>().m_itemData),
      "rune bag accepts by default"
    );
    // Runs for each stage of the spell's effects.
    foreach (
      string stage in
      new[]
      {
        "AstralProjectionCast",
        "AstralProjectionBody",
        "AstralProjectionReturn",
      }
    )
    {
      bool didPlay = PresetVfx.CombustionPreset.Play(p.transform.position, stage);
      // With graphics on, a stage left at its default must make Play return false and report no
      // custom selection; without graphics only the selection is checked.
      Check(
        !NetworkMagic.Graphics || !didPlay,
        "effect stage accepted with default " + stage
      );
      Check(!PresetVfx.CombustionPreset.HasCustom(stage), "default selection " + stage);
    }

    Vector3 deck = p.transform.position;
    // Clears 150 m around the start point; the finally block clears the same area again and
    // returns the player to deck.
    TestArea.Reset(deck, 150f);
    Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
    // A look direction that is nearly vertical flattens to almost nothing, so world forward is
    // used instead.
    if (forward.sqrMagnitude < 0.1f)
    {
      forward = Vector3.forward;
    }

    // Horizontal right-hand axis used for the wall and side placements.
    Vector3 right = Vector3.Cross(Vector3.up, forward);
    Vector3 anchor = deck + (Vector3.up * 80f);
    // The slab is 70 × 1 × 70 m with its centre 0.5 m below anchor, so its top surface is exactly
    // at anchor.y, 80 m above the start.
    GameObject platform = Block(
      "Astral_TestPlatform",
      anchor - (Vector3.up * 0.5f),
      new Vector3(70f, 1f, 70f),
      "terrain"
    );
    Character hostile = null;
    Vector3 body0 = Vector3.zero;
    GameObject wall = null;
    GameObject mouth = null;
    // Records the HUD's hidden state before casting, so the later check compares against the
    // player's own setting.
    bool hudHidden = Hud.instance && Hud.instance.m_userHidden;
    try
    {
      Place(p, anchor + (Vector3.up * 0.3f));
      p.SetLookDir(forward);
      yield return new WaitForSeconds(1f);
      // The creature spawned with false, 8 m ahead, is the one later required to count as hostile;
      // the one spawned with true, 8 m behind, must not count.
      hostile = TestArea.Spawn(anchor + (forward * 8f) + (Vector3.up * 0.2f), false);
      Character ally = TestArea.Spawn(anchor - (forward * 8f) + (Vector3.up * 0.2f), true);
      AstralProjection.NextCast = 0f;
      // Sets a one-time cost of 25 with no drain, so any stamina drop comes from activation alone;
      // for example 500 → 475 is within the 1-point tolerance.
      AstralProjection.Stamina.Value = 25f;
      AstralProjection.StaminaPerSecond.Value = 0f;
      p.AddStamina(500f);
      float full = p.GetStamina();
      Check(
        AstralProjection.TryCast(p)
          && AstralProjection.Active
          && Mathf.Abs(full - p.GetStamina() - 25f) < 1f,
        "activation spends the configured stamina ("
          + full.ToString("0")
          + " -> "
          + p.GetStamina().ToString("0")
          + ")"
      );
      AstralProjection.Stop("test");
      AstralProjection.NextCast = 0f;
      yield return Frames(2);

      // Emptying stamina makes the 25-point activation cost unaffordable.
      p.UseStamina(p.GetStamina());
      Check(
        !AstralProjection.TryCast(p) && !AstralProjection.Active,
        "activation refused without enough stamina (" + p.GetStamina().ToString("0.0") + " < 25)"
      );
      AstralProjection.StaminaPerSecond.Value = 2f;
      // The drain-only refusal is checked only when stamina really reached zero, since
      // regeneration may already have added some.
      if (p.GetStamina() <= 0f)
      {
        Check(
          !AstralProjection.TryCast(p) && !AstralProjection.Active,
          "continuous cost refuses activation with no stamina"
        );
      }

      p.AddStamina(500f);
      AstralProjection.Stamina.Value = 0f;
      // With no activation cost and a drain of 20/s, one second should cost about 20; the check
      // asks for more than 5 to allow for regeneration, and also passes if the projection has
      // already ended.
      AstralProjection.StaminaPerSecond.Value = 20f;
      AstralProjection.NextCast = 0f;
      float before = p.GetStamina();
      Check(
        AstralProjection.TryCast(p) && AstralProjection.Active,
        "projection starts with continuous stamina cost"
      );
      yield return new WaitForSeconds(1f);
      Check(
        !AstralProjection.Active || p.GetStamina() < before - 5f,
        "continuous cost drains stamina while projecting ("
          + before.ToString("0")
          + " -> "
          + p.GetStamina().ToString("0")
          + ")"
      );
      // Draining the rest must end the projection with stop reason "stamina" within three frames.
      p.UseStamina(p.GetStamina());
      yield return Frames(3);
      Check(
        !AstralProjection.Active && AstralProjection.LastStopReason == "stamina",
        "running out of stamina ends the projection"
      );
      // Clears the cooldown that the stamina stop may have set before the main cast.
      AstralProjection.NextCast = 0f;
      yield return Frames(2);
      AstralProjection.StaminaPerSecond.Value = 0f;

      AstralProjection.Stamina.Value = 0f;
      p.AddStamina(500f);
      // The body's position at cast time, used to check that it does not move and to return to it
      // later.
      body0 = p.transform.position;
      Check(AstralProjection.TryCast(p) && AstralProjection.Active, "cast starts the projection");
      yield return Frames(3);

      Check(
        Vector3.Distance(GameCamera.instance.transform.position, AstralProjection.CameraPosition)
          < 0.01f,
        "GameCamera is driven by the spirit"
      );
      Check(!AstralProjection.HideHud.Value || Hud.instance.m_userHidden, "HUD hidden while projecting");
      yield return new WaitForSeconds(0.3f);
      Check(Kneeling(p), "body kneels through the native replicated emote");
      // The ZDO value is compared with network time in ticks, so a published end time must lie in
      // the future.
      long until = Zdo(p).GetLong("AncientRunes.astral.until", 0L);
      DateTime now = ZNet.instance.GetTime();
      Check(until > now.Ticks, "projection state published on the player ZDO");
      PlayerController pc = p.GetComponent<PlayerController>();
      // Calls the controller's private TakeInput by reflection and expects it to return false
      // while projecting.
      Check(
        pc
          && !(bool)AccessTools.Method(typeof(PlayerController), "TakeInput")
            .Invoke(pc, [false]),
        "body movement/attack/look input blocked"
      );
      GameObject sword = PrefabManager.Instance.GetPrefab("SwordBronze");
      // A cloned item with its drop prefab set, so the inventory and equip code treat it as a real
      // sword.
      ItemDrop.ItemData equipment = sword.GetComponent<ItemDrop>().m_itemData.Clone();
      equipment.m_dropPrefab = sword;
      p.GetInventory().AddItem(equipment);
      string wind = "RenteNix_WindScarRune";
      LabBench.Give(p, wind);
      ItemDrop.ItemData other = p.GetInventory().GetAllItems().Last(i =>
        i.m_dropPrefab && i.m_dropPrefab.name == wind
      );
      int casts = WindScar.CastCount;
      // Clears the other rune's own cooldown so that a refusal can only come from the projection.
      WindScar.NextCast = 0f;
      Check(
        !RuneRegistry.UseItem(p, p.GetInventory(), equipment)
          && !p.IsItemEquiped(equipment),
        "equipment cannot be used while projecting"
      );
      Check(
        !RuneRegistry.Cast(p, other) && WindScar.CastCount == casts && AstralProjection.Active,
        "other runes refused while projecting"
      );

      AstralProjection.Face(forward);
      // Eighty steps of 0.1 s straight ahead cover far more than any radius used here, so the
      // spirit must end up pressed against the sphere's edge.
      for (int moveFrame = 0; moveFrame < 80; moveFrame++)
      {
        AstralProjection.Step(Vector2.zero, new Vector3(0f, 0f, 1f), false, 0.1f);
      }

      float straight = Vector3.Distance(
        AstralProjection.CameraPosition,
        AstralProjection.Anchor
      );
      // Requires the spirit to stop within 0.02 m beyond the radius and no more than 1.5 m short
      // of it.
      Check(
        straight <= AstralProjection.Radius.Value + 0.02f
          && straight > AstralProjection.Radius.Value - 1.5f,
        "Radius limits the spirit (" + straight.ToString("0.00") + " m)"
      );
      Check(Vector3.Distance(p.transform.position, body0) < 0.3f, "body stays in place");
      AstralProjection.Radius.Value = 10f;
      // A step with no input must still pull the spirit inside the newly reduced 10 m radius.
      AstralProjection.Step(Vector2.zero, Vector3.zero, false, 0.1f);
      straight = Vector3.Distance(
        AstralProjection.CameraPosition,
        AstralProjection.Anchor
      );
      Check(
        straight <= 10.02f,
        "Radius change applies on the next frame (" + straight.ToString("0.00") + " m)"
      );
      AstralProjection.Radius.Value = 25f;
      // Starting from the anchor and facing backwards keeps this single step clear of both the
      // sphere's edge and the wall.
      AstralProjection.CameraPosition = AstralProjection.Anchor;
      AstralProjection.Face(-forward);
      Vector3 start = AstralProjection.CameraPosition;
      AstralProjection.Step(Vector2.zero, new Vector3(0f, 0f, 1f), false, 0.1f);
      // One 0.1 s step must cover Speed × 0.1 within 0.05 m; at 8 m/s that is 0.8 m.
      Check(
        Mathf.Abs(Vector3.Distance(start, AstralProjection.CameraPosition)
          - AstralProjection.Speed.Value * 0.1f) < 0.05f,
        "Speed from F1 (8 m/s → 0.8 m per 0.1 s)"
      );

      // Starts 3 m ahead and pushes straight down for 8 s with the flag on; the spirit must stay
      // at least 0.2 m above the platform's top surface at anchor.y.
      AstralProjection.CameraPosition = AstralProjection.Anchor + (forward * 3f);
      for (int moveFrame = 0; moveFrame < 80; moveFrame++)
      {
        AstralProjection.Step(Vector2.zero, new Vector3(0f, -1f, 0f), true, 0.1f);
      }

      Check(
        AstralProjection.CameraPosition.y >= anchor.y + 0.2f,
        "spirit cannot sink through the ground (y="
          + (AstralProjection.CameraPosition.y - anchor.y).ToString("0.00")
          + " above deck)"
      );

      // The wall's 1 m thickness lies along right after the rotation below, so its near face is
      // 4.5 m from the anchor; it is 30 m tall and 30 m wide.
      wall = Block("Astral_TestWall", AstralProjection.Anchor + (right * 5f), new Vector3(1f, 30f, 30f), "static_solid");
      wall.transform.rotation = Quaternion.LookRotation(forward);
      // Waits one physics step so the new collider is there for the spirit's casts.
      yield return new WaitForFixedUpdate();
      AstralProjection.CameraPosition = AstralProjection.Anchor;
      AstralProjection.Face(right);
      for (int moveFrame = 0; moveFrame < 80; moveFrame++)
      {
        AstralProjection.Step(Vector2.zero, new Vector3(0f, 0f, 1f), true, 0.1f);
      }

      float toWall = Vector3.Dot(
        AstralProjection.CameraPosition - AstralProjection.Anchor,
        right
      );
      // Moving right, the spirit must stop between 3 and 4.31 m from the anchor, short of the face
      // at 4.5 m.
      Check(
        toWall <= 4.31f && toWall > 3f,
        "wall stops the spirit on the near side (" + toWall.ToString("0.00") + " m)"
      );
      // Moves the body 20 m to the left, away from the wall, and runs one step with no input.
      Place(p, p.transform.position - (right * 20f));
      yield return new WaitForFixedUpdate();
      AstralProjection.Step(Vector2.zero, Vector3.zero, false, 0.1f);
      straight = Vector3.Distance(
        AstralProjection.CameraPosition,
        AstralProjection.Anchor
      );
      toWall = Vector3.Dot(
        AstralProjection.CameraPosition - wall.transform.position,
        right
      );
      // After the body moves, the spirit must be within radius + 0.6 m of the anchor and still on
      // the near side of the wall's centre plane.
      Check(
        straight <= AstralProjection.Radius.Value + 0.6f && toWall < 0f,
        "moving body keeps the spirit inside the sphere and behind the wall ("
          + straight.ToString("0.0") + " m)"
      );
      Place(p, body0);

      yield return new WaitForFixedUpdate();
      AstralProjection.CameraPosition = AstralProjection.Anchor;
      AstralProjection.Face(forward);
      if (NetworkMagic.Graphics)
      {
        AstralVision vision = Camera.main.GetComponent<AstralVision>();
        Check(
          vision,
          "vision attached to the main camera"
        );
        // Gives the vision time to count hostiles before LastHostiles is read.
        yield return new WaitForSeconds(0.4f);
        Check(
          AstralVision.Hostile(p, hostile, AstralProjection.CameraPosition)
            && !AstralVision.Hostile(p, ally, AstralProjection.CameraPosition)
            && !(AstralVision.LastHostiles < 1),
          "hostile highlighted; tamed ally ignored ("
            + AstralVision.LastHostiles + ": "
            + string.Join(
              ",",
              Character
                .GetAllCharacters()
                .Where(c => AstralVision.Hostile(
                  p,
                  c,
                  AstralProjection.CameraPosition
                ))
                .Select(c => c.name + "@"
                  + Vector3.Distance(
                    c.transform.position,
                    AstralProjection.CameraPosition
                  ).ToString("0")
                )
            ) + ")"
        );
        Plugin.instance.InfoLog(
          "ASTRAL_VISION_STATE shader=" + AstralVision.ShaderName
            + " post=" + (vision.Post != null)
            + " drawn=" + AstralVision.LastDrawn
        );
        Check(
          vision.Flat,
          "flat material from a built-in shader (" + AstralVision.ShaderName + ")"
        );
        if (vision.Post)
        {
          // The camera must render a clone of its original profile, so the filter never edits the
          // shared original asset.
          Check(
            vision.Post.profile == vision.Clone
              && vision.Clone != vision.Original,
            "world filter uses a cloned PostProcessing profile"
          );
          ColorGradingModel.ChannelMixerSettings mix = vision.Clone.colorGrading.settings.channelMixer;
          // Passes when the red row of the mixer differs from the original and the blue row is
          // longer than the red one.
          Check(
            vision.Clone.colorGrading.enabled
              && mix.red != vision.Original.colorGrading.settings.channelMixer.red
              && mix.blue.magnitude > mix.red.magnitude,
            "colour mixer turned monochrome and bluish"
          );
          // Two frames are allowed for the vision to reapply settings before comparing with the
          // original.
          AstralProjection.FilterIntensity.Value = 0f;
          yield return null;
          yield return null;
          Check(
            vision.Clone.colorGrading.settings.channelMixer.red
              == vision.Original.colorGrading.settings.channelMixer.red,
            "FilterIntensity 0 restores normal colours live"
          );
          AstralProjection.FilterIntensity.Value = 1f;
          yield return null;
        }
        else
        {
          Plugin.instance.InfoLog(
            "ASTRAL_NOTE no PostProcessingBehaviour on the main camera; world filter skipped"
          );
        }

        // The ZTest values are checked only with this shader; the labels read 4 as walls hiding
        // hostiles and 8 as X-ray.
        if (AstralVision.ShaderName == "Hidden/Internal-Colored")
        {
          Check(vision.Flat.GetInt("_ZTest") == 4, "hostiles hidden by walls by default (ZTest LessEqual)");
          AstralProjection.EnemiesThroughWalls.Value = true;
          yield return null;
          Check(vision.Flat.GetInt("_ZTest") == 8, "EnemiesThroughWalls switches to X-ray live");
          AstralProjection.EnemiesThroughWalls.Value = false;
          yield return null;
        }

        // Glow is checked only in a composite mode with at least one hostile drawn; otherwise a
        // note is logged.
        if (AstralVision.Mode.StartsWith("composite") && AstralVision.LastDrawn > 0)
        {
          Check(
            vision.Glow && AstralVision.GlowLayers >= 4,
            "enemy glow drawn by default (EnemyGlow " + AstralProjection.EnemyGlow.Value
              + ", shader " + AstralVision.GlowShader + ", layers " + AstralVision.GlowLayers + ")"
          );
          AstralProjection.EnemyGlow.Value = 0f;
          yield return null;
          yield return null;
          Check(AstralVision.GlowLayers == 0, "EnemyGlow 0 removes the glow live");
          AstralProjection.EnemyGlow.Value = 2f;
          yield return null;
          yield return null;
          // The expected layer counts are at least 4 at the default strength, 0 at strength 0 and
          // exactly 6 at strength 2.
          Check(AstralVision.GlowLayers == 6, "stronger EnemyGlow stacks a wider halo live");
          AstralProjection.EnemyGlow.Value = (float)AstralProjection.EnemyGlow.DefaultValue;
          yield return null;
        }
        else
        {
          Plugin.instance.InfoLog(
            "ASTRAL_NOTE glow not checked: mode=" + AstralVision.Mode
              + " drawn=" + AstralVision.LastDrawn
          );
        }

        AstralProjection.EnemyColor.Value = Color.green;
        yield return null;
        yield return null;
        // The mixer part is checked only when a cloned profile exists; without post-processing,
        // AppliedEnemy alone must match.
        Check(
          AstralVision.AppliedEnemy == Color.green
            && (!vision.Clone
              || vision.Clone.colorGrading.settings.channelMixer.green.x > 0f),
          "EnemyColor applies live (mixer maps the marker to green)"
        );
        AstralProjection.EnemyColor.Value = (Color)AstralProjection.EnemyColor.DefaultValue;
      }

      // Captured while the projection is still active, so the restore check after the damage stop
      // can compare against these references.
      AstralVision current = NetworkMagic.Graphics
        ? Camera.main.GetComponent<AstralVision>()
        : null;
      PostProcessingBehaviour post = current ? current.Post : null;
      PostProcessingProfile originalProfile = current ? current.Original : null;

      // God mode is lifted only for a 1-point blunt hit, then restored along with full health so
      // the test cannot kill the player.
      p.SetGodMode(false);
      p.Damage(new HitData { m_point = p.GetCenterPoint(), m_damage = { m_blunt = 1f } });
      yield return Frames(3);
      p.SetGodMode(true);
      p.SetHealth(p.GetMaxHealth());
      Check(
        !AstralProjection.Active && AstralProjection.LastStopReason == "damage",
        "damage returns the spirit to the body"
      );
      yield return Frames(3);
      Check(
        !Camera.main.GetComponent<AstralVision>()
          && (!post || post.profile == originalProfile),
        "vision removed and original PostProcessing profile restored"
      );
      Check(Hud.instance.m_userHidden == hudHidden, "HUD restored");
      Check(
        Zdo(p).GetLong("AncientRunes.astral.until", 1L) == 0L && !Kneeling(p),
        "ZDO state cleared and body stands up"
      );
      // The 12 m tolerance leaves room for the normal third-person distance from the eye point.
      Check(
        Vector3.Distance(GameCamera.instance.transform.position, p.GetEyePoint())
          < 12f,
        "native camera back on the body"
      );
      // The damage stop sets a cooldown, so an immediate recast must fail until NextCast is
      // cleared.
      Check(!AstralProjection.TryCast(p), "cooldown blocks immediate recast");
      AstralProjection.NextCast = 0f;
      AstralProjection.CancelOnDamage.Value = false;
      Check(AstralProjection.TryCast(p), "recast after cooldown reset");
      p.SetGodMode(false);
      p.Damage(new HitData { m_point = p.GetCenterPoint(), m_damage = { m_blunt = 1f } });
      yield return Frames(3);
      p.SetGodMode(true);
      p.SetHealth(p.GetMaxHealth());
      Check(
        AstralProjection.Active,
        "CancelOnDamage=false keeps the projection"
      );
      AstralProjection.CancelOnDamage.Value = true;
      // Casting again while active must end the projection with reason "rune" and still return
      // true.
      Check(
        AstralProjection.TryCast(p)
          && !AstralProjection.Active
          && AstralProjection.LastStopReason == "rune",
        "reusing the rune returns to the body"
      );

      if (NetworkMagic.Graphics && post)
      {
        AstralProjection.NextCast = 0f;
        // Casts again right after the previous stop; the new vision must store the real original
        // profile, not the clone that was swapped in before.
        Check(AstralProjection.TryCast(p), "same-frame recast");
        yield return Frames(2);
        AstralVision fresh = Camera.main.GetComponent<AstralVision>();
        Check(
          fresh
            && fresh.Original == originalProfile
            && post.profile == fresh.Clone,
          "same-frame recast clones the original profile, never the temporary one"
        );
        AstralProjection.Stop("recast check");
        // Checked without yielding, so the original profile must be back on the camera within the
        // Stop call itself.
        Check(post.profile == originalProfile, "original profile restored synchronously on stop");
      }

      AstralProjection.NextCast = 0f;
      Check(AstralProjection.TryCast(p), "recast for duration");
      // Setting the end time into the past must end the projection through the duration path
      // within two frames.
      AstralProjection.EndsAt = Time.time - 0.01f;
      yield return Frames(2);
      Check(
        !AstralProjection.Active && AstralProjection.LastStopReason == "duration",
        "Duration end returns the spirit"
      );

      AstralProjection.NextCast = 0f;
      Check(AstralProjection.TryCast(p), "recast for shutdown");
      // Clearing the network state must end an active projection with reason "scene shutdown" and
      // remove the vision.
      NetworkMagic.Clear();
      yield return Frames(2);
      Check(
        !AstralProjection.Active
          && AstralProjection.LastStopReason == "scene shutdown"
          && (!NetworkMagic.Graphics || !Camera.main.GetComponent<AstralVision>()),
        "scene shutdown restores everything"
      );

      AstralProjection.NextCast = 0f;
      Check(AstralProjection.TryCast(p), "recast for teleport");
      p.TeleportTo(anchor + (forward * 3f) + (Vector3.up * 0.3f), p.transform.rotation, true);
      yield return Frames(3);
      Check(
        !AstralProjection.Active && AstralProjection.LastStopReason == "teleport",
        "teleport returns the spirit"
      );

      // Waits up to 15 s for the teleport to finish, since a cast during a teleport would not be a
      // fair test of the next case.
      deadline = Time.time + 15f;
      while (p.IsTeleporting() && Time.time < deadline)
      {
        yield return null;
      }

      AstralProjection.NextCast = 0f;
      Check(AstralProjection.TryCast(p), "recast for F1");
      yield return Frames(2);
      // With the override on, a pause must not end the projection, and config changes must still
      // apply within three frames.
      AstralProjection.ConfigWindowOverride = true;
      Game.Pause();
      yield return Frames(3);
      Check(
        AstralProjection.Active,
        "F1 open does not end the projection (game reported paused: "
          + Game.IsPaused() + ")"
      );
      Game.Unpause();
      AstralProjection.EnemyColor.Value = Color.yellow;
      yield return Frames(3);
      Check(
        AstralProjection.Active
          && (!NetworkMagic.Graphics || AstralVision.AppliedEnemy == Color.yellow),
        "settings apply live while F1 is open"
      );
      AstralProjection.EnemyColor.Value = (Color)AstralProjection.EnemyColor.DefaultValue;
      AstralProjection.ConfigWindowOverride = false;
      // The projection must survive 0.7 s after the override is turned off.
      yield return new WaitForSeconds(0.7f);
      Check(AstralProjection.Active, "closing F1 keeps the projection");

      // A pause without the override must end the projection with reason "menu" by the time the
      // game is unpaused.
      Game.Pause();
      yield return Frames(3);
      Game.Unpause();
      Check(
        !AstralProjection.Active && AstralProjection.LastStopReason == "menu",
        "pause menu still ends the projection"
      );

      if (NetworkMagic.Graphics && RuneAudio.LabFolder != null)
      {
        string folder = RuneAudio.LabFolder;
        string manifest = Path.Combine(folder, "assignments.json");
        // The manifest's exact bytes are kept and written back in the finally block whatever
        // happens.
        byte[] original = File.ReadAllBytes(manifest);
        string created = null;
        try
        {
          RuneAudio.TestMuted = true;
          byte[] tone = File.ReadAllBytes(
            Path.GetFullPath(
              Path.Combine(
                folder,
                "../../valheim-vfx-workbench/evidence/audio-fixtures/tone.wav"
              )
            )
          );
          string digest;
          using (System.Security.Cryptography.SHA256 sha =
            System.Security.Cryptography.SHA256.Create())
          {
            // The asset is named by the lowercase hex SHA-256 digest of the tone, so the same
            // bytes always map to the same file name.
            digest = BitConverter.ToString(sha.ComputeHash(tone))
              .Replace("-", "").ToLowerInvariant();
          }
          string fileName = digest + ".wav";
          string bodyAsset = Path.Combine(folder, "assets", fileName);
          // A file that already exists is left alone, and only a file this test created is deleted
          // afterwards.
          if (!File.Exists(bodyAsset))
          {
            File.WriteAllBytes(bodyAsset, tone);
            created = bodyAsset;
          }
          // The manifest is replaced by a single entry: the body stage plays the custom tone
          // looped at volume 0.1.
          File.WriteAllText(manifest, JsonConvert.SerializeObject(new
          {
            AstralProjectionBody = new RuneAudioSelection
            {
              source = "custom",
              file = fileName,
              volume = 0.1f,
              loop = true,
            },
          }));
          AstralProjection.NextCast = 0f;
          Check(AstralProjection.TryCast(p), "recast for body audio");
          yield return new WaitForSeconds(0.6f);
          RuneAudioVoice voice = p.GetComponentsInChildren<RuneAudioVoice>().FirstOrDefault(v =>
            v.name.EndsWith("AstralProjectionBody")
          );
          Check(
            voice && voice.Playing && voice.Looping,
            "body stage audio plays with Loop during the projection"
          );
          float clip = voice.GetComponent<AudioSource>().clip.length;
          // Waiting the clip's length plus 0.6 s shows looping: the same voice object must still
          // be playing after one full pass.
          yield return new WaitForSeconds(clip + 0.6f);
          Check(
            p.GetComponentsInChildren<RuneAudioVoice>().FirstOrDefault(v =>
              v.name.EndsWith("AstralProjectionBody")
            ) == voice
            && voice.Playing,
            "body loop keeps playing past the clip length (" + clip.ToString("0.0") + " s)"
          );
          AstralProjection.Stop("rune");
          yield return Frames(2);
          // After the return, the player must have no audio voices left at all, not just none for
          // the body stage.
          Check(
            !(p.GetComponentsInChildren<RuneAudioVoice>().FirstOrDefault(v =>
              v.name.EndsWith("AstralProjectionBody")
            ))
            && p.GetComponentsInChildren<RuneAudioVoice>().Length == 0,
            "body loop stops on return"
          );
        }
        finally
        {
          RuneAudio.TestMuted = false;
          File.WriteAllBytes(manifest, original);
          if (created != null && File.Exists(created))
          {
            File.Delete(created);
          }
        }
      }
      else
      {
        Plugin.instance.InfoLog(
          "ASTRAL_NOTE body audio not checked without graphics"
        );
      }
    }
    finally
    {
      // Undoes the override and any pause before stopping, so cleanup runs even when a check threw
      // in the middle of a paused section.
      AstralProjection.ConfigWindowOverride = false;
      if (Game.IsPaused())
      {
        Game.Unpause();
      }

      AstralProjection.Stop("test cleanup");
      if (wall) UnityEngine.Object.Destroy(wall);
      if (mouth) UnityEngine.Object.Destroy(mouth);
      UnityEngine.Object.Destroy(platform);
      TestArea.Reset(deck, 150f);
      Place(p, deck + (Vector3.up * 0.5f));
    }

    // Screenshots run only with this command-line flag, after cleanup, starting from the original
    // start point on the ground.
    string[] args = Environment.GetCommandLineArgs();
    if (Array.IndexOf(args, "-rentenix-astral-capture") >= 0)
    {
      Place(p, deck + (Vector3.up * 0.5f));
      IEnumerator shots = Capture(p, deck, forward, right, hostile);
      // Each step of Capture is yielded from here, so its waits run inside this coroutine.
      while (shots.MoveNext())
      {
        yield return shots.Current;
      }
    }
  }
}
