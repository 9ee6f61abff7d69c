/*
 * Checks that DressWire encodes a dress to one canonical text, that Decode reads it back without
 * loss, and that Normalize rewrites loosely spaced text to the same form. Null, non-JSON and
 * out-of-range payloads are expected to throw InvalidDataException from both Decode and Normalize.
 * PackedText is tested separately for a base64 round trip and its two kinds of failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DressmakerCoop;
using DressmakerCoop.Core;
using Xunit;

public class CoreWireTests
{
    static WireDress Dress()
    {
        var w = new WireDress { Bodice = "b0", Skirt = "s0", MannequinColor = "c0", BodiceVariant = 1, Bust = 90.5f, Waist = 1f / 3f, Hips = 100f };
        w.Panels.Add(new WirePanel { Cut = true, Fabric = "f0", GrainQuality = .1f, Position = new WireVector { X = 1.25f }, Rotation = new WireRotation { W = 1f } });
        w.Joins.Add(new WireJoin { Stitched = true, Accuracy = .7f });
        w.Accessories.Add(new WireAccessory { Definition = "a0", Scale = 1.05f, Nodes = new List<WireNode>() });
        w.Accessories.Add(new WireAccessory { Definition = "a1", Scale = 1f });
        return w;
    }

    static string Broken(Action<WireDress> change)
    {
        var w = Dress();
        change(w);
        return DressWire.Encode(w);
    }

    [Fact]
    public void DressRoundTripsToOneCanonicalText()
    {
        var text = DressWire.Encode(Dress());
        var back = DressWire.Decode(text);
        Assert.Equal(text, DressWire.Encode(back));
        Assert.Equal(1f / 3f, back.Waist);
        Assert.Empty(back.Accessories[0].Nodes);
        Assert.Null(back.Accessories[1].Nodes);
        // Spaces added after commas are removed by Normalize, which gives back the canonical text.
        Assert.Equal(text, DressWire.Normalize(text.Replace(",", ", ")));
        Assert.True(DressWire.Equivalent(text, DressWire.Encode(Dress())));
        Assert.False(DressWire.Equivalent(text, Broken(w => w.Joins[0].Stitched = false)));
    }

    /// <summary>
    /// Each entry is expected to be refused: null, not JSON, JSON null, an empty object, a variant
    /// of 256, hips of 1000.5, a NaN position and a null node.
    /// </summary>
    public static TheoryData<string> Invalid() => new TheoryData<string> {
        null, "not json", "null", "{}",
        Broken(w => w.BodiceVariant = 256),
        Broken(w => w.Hips = 1000.5f),
        Broken(w => w.Panels[0].Position = new WireVector { X = float.NaN }),
        Broken(w => w.Accessories[0].Nodes.Add(null)),
    };

    [Theory]
    [MemberData(nameof(Invalid))]
    public void InvalidDressIsRefusedAsInvalidData(string payload)
    {
        Assert.Throws<InvalidDataException>(() => DressWire.Decode(payload));
        Assert.Throws<InvalidDataException>(() => DressWire.Normalize(payload));
    }

    [Fact]
    public void PackedTextRoundTripsAsBase64()
    {
        // Quotes, escapes, a non-ASCII letter and a newline, padded with 5000 characters of
        // length.
        var text = "{\"name\":\"Zoë \\\"A\\\"\",\"line\":\"a\\nb\"}" + new string('x', 5000);
        var packed = PackedText.Pack(text);
        Assert.Matches("^[A-Za-z0-9+/=]+$", packed);
        Assert.Equal(text, PackedText.Unpack(packed));
        // Text that is not base64 gives FormatException; "////" is valid base64 but not packed
        // content, so it gives InvalidDataException.
        Assert.Throws<FormatException>(() => PackedText.Unpack("not packed"));
        Assert.Throws<InvalidDataException>(() => PackedText.Unpack("////"));
    }
}
