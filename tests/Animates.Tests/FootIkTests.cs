using Xunit;

// Foot IK of the idle character (J2): contact hysteresis and the planted height per leg.
public class FootIkTests
{
    static FootIKParams RawSignals()
    {
        FootIKParams p = FootIKParams.Default();
        p.smoothSignals = false;
        return p;
    }

    [Theory]
    [InlineData(false, 0.01f, 0.1f, true)]   // both signals low: the foot lands
    [InlineData(false, 0.01f, 0.2f, false)]  // still moving: no landing
    [InlineData(false, 0.03f, 0.1f, false)]  // between enter and exit height: a released foot stays released
    [InlineData(true, 0.03f, 0.3f, true)]    // ... and a planted foot stays planted
    [InlineData(true, 0.06f, 0.1f, false)]   // lifted above the exit height
    [InlineData(true, 0.01f, 0.4f, false)]   // sliding faster than the exit speed
    public void ContactEntersOnBothSignalsAndBreaksOnEither(bool inContact, float lift, float speed, bool expected)
    {
        FootIKParams p = RawSignals();
        var state = new FootIKLegState { inContact = inContact };

        FootIKMath.UpdateContact(ref state, in p, 1f, lift, speed, 1f / 30f);

        Assert.Equal(expected, state.inContact);
    }

    [Theory]
    [InlineData(0.1f, true, 0.06f + 0.1f * 0.5f)] // the source lift, scaled to the character's legs
    [InlineData(-0.1f, true, 0.06f)]              // clamped to the rest height
    [InlineData(-0.1f, false, 0.06f - 0.1f * 0.5f)]
    public void DesiredHeightFollowsTheScaledSourceLift(float sourceLift, bool clampToRestHeight, float expected)
    {
        FootIKParams p = RawSignals();
        p.clampToRestHeight = clampToRestHeight;
        var leg = new FootIKLegData { obtebexRestBallY = 0.04f, charBallBindY = 0.06f, legScale = 0.5f };

        Assert.Equal(expected, FootIKMath.DesiredHeight(in leg, in p, 0f, 0.04f + sourceLift), 5);
    }
}
