/*
 * Floats a skull sprite above a character, bobbing slightly and turned each frame to face the main
 * camera, and attaches the rune stage visual to the same holder.
 */
using UnityEngine;

namespace RenteNix.Test;

internal sealed class BondMark : MonoBehaviour
{
    internal Character Target;

    private SpriteRenderer skull;

    private RuneStageVisual stage;

    /// <summary>
    /// Created once and shared by every mark's sprite.
    /// </summary>
    internal static Material material;

    private void Start()
    {
        stage = RuneStageVisual.Attach(base.transform, "FatalBondsMark");
        if (!FatalBonds.Icon)
        {
            return;
        }
        if (!material)
        {
            material = new UnityEngine.Material(UnityEngine.Shader.Find("Sprites/Default"));
        }
        GameObject skullObject = new GameObject("AncientRunes_FatalBondsSkull");
        skullObject.transform.SetParent(base.transform, false);
        skull = skullObject.AddComponent<UnityEngine.SpriteRenderer>();
        skull.sprite = FatalBonds.Icon;
        skull.sharedMaterial = material;
        skull.color = new Color(1f, 1f, 1f, 0.92f);
        skull.sortingOrder = 30;
        // Scales the sprite to a world width of 0.5: a 128 pixel icon at 100 pixels per unit is
        // 1.28 wide, giving scale 0.39.
        float iconWidth = FatalBonds.Icon.rect.width / FatalBonds.Icon.pixelsPerUnit;
        skullObject.transform.localScale = UnityEngine.Vector3.one * (0.5f / Mathf.Max(0.01f, iconWidth));
        // Positions the mark immediately so it doesn't sit at the holder's spawn point for a
        // frame.
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (Target)
        {
            base.transform.position = Target.GetTopPoint() + UnityEngine.Vector3.up * (0.45f + Mathf.Sin(Time.time * 2.2f) * 0.04f);
            Camera main = Camera.main;
            if (skull && main)
            {
                skull.transform.rotation = main.transform.rotation;
            }
        }
    }
}
