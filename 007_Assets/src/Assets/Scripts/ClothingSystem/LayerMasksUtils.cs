using System.Collections.Generic;

public static class LayerMasksUtils
{
    // Fills result with the index of every set bit of mask.
    public static void GetLayers(int mask, List<int> result)
    {
        result.Clear();
        for (int i = 0; i < 32; i++)
        {
            if ((mask & (1 << i)) != 0)
            {
                result.Add(i);
            }
        }
    }
}
