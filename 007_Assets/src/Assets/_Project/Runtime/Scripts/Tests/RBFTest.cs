/*
 * Inspector-only holder pairing input and target objects with RBF data, a sample count and
 * options; it has no behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

public class RBFTest : MonoBehaviour
{
    public List<GameObject> inputObjects;
    public List<GameObject> targetObjects;
    
    public RBFData rbfData;
    public int samplesCount = 10;

    public RBFOptions options = RBFOptions.DEFAULT;
}
