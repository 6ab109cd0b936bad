using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim;

/// <summary>Six-axis radar: faint grid hexes (1/3, 2/3, full) and one soft shape over them.</summary>
public class HexGraph : MaskableGraphic
{
    /// <summary>Fraction of full scale (0..1); a small floor keeps the shape drawn at zero.</summary>
    public readonly float[] Values = new float[6];

    /// <summary>Corner at top then clockwise. Up is +Y.</summary>
    private static Vector2 Corner(int i, float r)
    {
        // i = 0 gives 90 degrees, straight up; each step takes 60 degrees off, so i = 1 sits at 30
        // degrees, to the upper right.
        float a = (90 - 60 * i) * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // Half the shorter side, so the full hexagon fits inside a non-square rect.
        float R = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.5f;

        var dim = new Color(1, 1, 1, 0.12f);
        for (int ring = 1; ring <= 3; ring++)
        {
            // Each ring is a band 1.5 units wide, one quad per side. With R = 90, ring 1 runs from
            // 30 out to 28.5 in.
            float ro = R * ring / 3f, ri = ro - 1.5f;
            for (int i = 0; i < 6; i++)
            {
                int v = vh.currentVertCount;
                vh.AddVert(Corner(i, ro), dim, Vector2.zero);
                vh.AddVert(Corner((i + 1) % 6, ro), dim, Vector2.zero);
                vh.AddVert(Corner((i + 1) % 6, ri), dim, Vector2.zero);
                vh.AddVert(Corner(i, ri), dim, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }
        }

        var fill = color; fill.a = 0.65f;
        int c = vh.currentVertCount;
        vh.AddVert(Vector3.zero, fill, Vector2.zero);
        for (int i = 0; i < 6; i++)
            vh.AddVert(Corner(i, R * Mathf.Max(0.06f, Values[i])), fill, Vector2.zero);
        // A fan from the centre vertex c; the % 6 closes the last wedge back onto the first
        // corner.
        for (int i = 0; i < 6; i++) vh.AddTriangle(c, c + 1 + i, c + 1 + (i + 1) % 6);
    }
}
