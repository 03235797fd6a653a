/*
 * Saves each volumetric beam's inside and outside intensities once and scales them by an alpha on
 * demand. Collect includes beams on inactive children and keeps their intensities as the
 * full-alpha baseline. Apply multiplies that baseline, so repeated calls don't compound, then
 * calls UpdateAfterManualPropertyChange on each beam.
 */
using UnityEngine;
using VLB;

public class PropBeamFadeData
{
    public VolumetricLightBeamSD beam;
    /// <summary>
    /// Baseline taken at Collect time; later edits to the beam's intensity are overwritten by the
    /// next Apply.
    /// </summary>
    public float intensityInside;
    public float intensityOutside;
}

public static class PropBeamFade
{
    public static PropBeamFadeData[] Collect(GameObject propRoot)
    {
        VolumetricLightBeamSD[] beams = propRoot.GetComponentsInChildren<VolumetricLightBeamSD>(true);
        PropBeamFadeData[] data = new PropBeamFadeData[beams.Length];
        for (int i = 0; i < beams.Length; i++)
        {
            data[i] = new PropBeamFadeData
            {
                beam = beams[i],
                intensityInside = beams[i].intensityInside,
                intensityOutside = beams[i].intensityOutside
            };
        }

        return data;
    }

    public static void Apply(PropBeamFadeData[] beams, float alpha)
    {
        foreach (PropBeamFadeData b in beams)
        {
            b.beam.intensityInside = b.intensityInside * alpha;
            b.beam.intensityOutside = b.intensityOutside * alpha;
            b.beam.UpdateAfterManualPropertyChange();
        }
    }
}
