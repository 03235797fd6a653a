// Stand-in for BVH Tools for Unity: parses BVH text (HIERARCHY and MOTION) into bones with per-frame channel values.
using System;
using System.Collections.Generic;
using System.Globalization;

public class BVHParser
{
    public int frames;
    public float frameTime = 1000f / 60f;
    public BVHBone root;

    readonly List<BVHBone> m_Bones = new List<BVHBone>();
    readonly string[] m_Tokens;
    int m_Pos;

    public class BVHBone
    {
        public struct BVHChannel
        {
            public bool enabled;
            public float[] values;
        }

        public string name;
        public List<BVHBone> children = new List<BVHBone>();
        public float offsetX;
        public float offsetY;
        public float offsetZ;
        public int[] channelOrder;
        public int channelNumber;
        public BVHChannel[] channels = new BVHChannel[6];
    }

    public BVHParser(string bvhText)
    {
        m_Tokens = bvhText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Expect("HIERARCHY");
        Expect("ROOT");
        root = ParseBone();
        Expect("MOTION");
        Expect("Frames:");
        frames = int.Parse(Next(), CultureInfo.InvariantCulture);
        Expect("Frame");
        Expect("Time:");
        frameTime = ParseFloat();
        foreach (BVHBone bone in m_Bones)
        {
            foreach (int channel in bone.channelOrder)
            {
                bone.channels[channel].values = new float[frames];
            }
        }
        for (int frame = 0; frame < frames; frame++)
        {
            foreach (BVHBone bone in m_Bones)
            {
                foreach (int channel in bone.channelOrder)
                {
                    bone.channels[channel].values[frame] = ParseFloat();
                }
            }
        }
    }

    BVHBone ParseBone()
    {
        BVHBone bone = new BVHBone { name = Next() };
        m_Bones.Add(bone);
        Expect("{");
        Expect("OFFSET");
        bone.offsetX = ParseFloat();
        bone.offsetY = ParseFloat();
        bone.offsetZ = ParseFloat();
        Expect("CHANNELS");
        bone.channelNumber = int.Parse(Next(), CultureInfo.InvariantCulture);
        bone.channelOrder = new int[bone.channelNumber];
        for (int i = 0; i < bone.channelNumber; i++)
        {
            int channel = ChannelIndex(Next());
            bone.channelOrder[i] = channel;
            bone.channels[channel].enabled = true;
        }
        while (true)
        {
            string token = Next();
            if (token == "}")
            {
                return bone;
            }
            if (token == "JOINT")
            {
                bone.children.Add(ParseBone());
            }
            else if (token == "End")
            {
                Expect("Site");
                Expect("{");
                Expect("OFFSET");
                ParseFloat();
                ParseFloat();
                ParseFloat();
                Expect("}");
            }
            else
            {
                throw new InvalidOperationException("BVH: unexpected token '" + token + "' in bone " + bone.name);
            }
        }
    }

    static int ChannelIndex(string name)
    {
        switch (name)
        {
            case "Xposition": return 0;
            case "Yposition": return 1;
            case "Zposition": return 2;
            case "Xrotation": return 3;
            case "Yrotation": return 4;
            case "Zrotation": return 5;
            default: throw new InvalidOperationException("BVH: unknown channel " + name);
        }
    }

    string Next()
    {
        if (m_Pos >= m_Tokens.Length)
        {
            throw new InvalidOperationException("BVH: unexpected end of text");
        }
        return m_Tokens[m_Pos++];
    }

    void Expect(string token)
    {
        string actual = Next();
        if (actual != token)
        {
            throw new InvalidOperationException("BVH: expected '" + token + "' but found '" + actual + "'");
        }
    }

    float ParseFloat()
    {
        return float.Parse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
