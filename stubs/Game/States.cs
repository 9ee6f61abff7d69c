// Stands in for the game's saved-state classes (Assembly-CSharp): dress, panel, seam, accessory, fabric and quest state.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plain data holders with public fields and no methods: a DressState owns lists of panel, seam and
/// accessory states, and a QuestState holds one DressState beside preview part choices and
/// sketchbook lists.
/// </summary>
public class PanelState
{
    public Fabric fabric;
    public bool hasBeenCut;
    public bool cutoutActive;
    public Vector3 cutPos;
    public Quaternion cutRotation = Quaternion.identity;
    public float grainQuality;
    public bool placedOnMannequin;
    public bool hasBeenStitched;
}

public class PanelJoinState
{
    public bool hasBeenStitched;
    public float accuracy;
}

public class AccessoryItemState
{
    public AccessoryDefinition definition;
    public bool placed;
    public Vector3 placedPos;
    public Quaternion placedRot = Quaternion.identity;
    public Vector3 surfaceNormal;
    public float scale = 1f;
    public float heightOffset;
    public float widthOffset;
    public float normalOffset;
    public float pivotOffset;
    public float tiltAngleOffset;
    public int beadCount;
    public bool flushPath;
    public List<(Vector3, Vector3)> nodes = new List<(Vector3, Vector3)>();
}

public class DressState
{
    public BodiceDefinition bodiceDefinition;
    public int bodiceVariant;
    public SkirtDefinition skirtDefinition;
    public int skirtVariant;
    public CollarDefinition collarDefinition;
    public int collarVariant;
    public SleeveDefinition sleeveDefinition;
    public int sleeveVariant;
    public Measurements measurements = new Measurements();
    public MannequinDisplayColor mannequinDisplayColor;
    public List<PanelState> panelStates = new List<PanelState>();
    public List<PanelJoinState> joinStates = new List<PanelJoinState>();
    public List<AccessoryItemState> accessoryStates = new List<AccessoryItemState>();
    public bool sewingComplete;
    public bool finished;
}

public class FabricPiece
{
    public Fabric fabric;
    public float length;
}

public class QuestState
{
    public QuestDefinition questDefinition;
    public QuestDefinition.QuestOutcome outcome;
    public DressState dress;
    public CharacterDefinition dressRecipient;
    public List<Vector2> sketchbookPlacements = new List<Vector2>();
    public List<Color> sketchbookColorFills = new List<Color>();
    public BodiceDefinition previewBodice;
    public int previewBodiceVariant;
    public SkirtDefinition previewSkirt;
    public int previewSkirtVariant;
    public CollarDefinition previewCollar;
    public int previewCollarVariant;
    public SleeveDefinition previewSleeve;
    public int previewSleeveVariant;
}
