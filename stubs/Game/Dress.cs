// Stands in for the game's dress model (Assembly-CSharp): the dress, its pattern panels, seams and accessories.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Mannequin : MonoBehaviour
{
}

public class AccessoryBatchRenderer
{
    readonly List<AccessoryItem> items = new List<AccessoryItem>();

    public void Register(AccessoryItem item)
    {
        items.Add(item);
    }

    public void Unregister(AccessoryItem item)
    {
        items.Remove(item);
    }
}

public class AccessoryItem : MonoBehaviour
{
    public AccessoryItemState state;

    public void Init(AccessoryItemState state, Dress dress)
    {
        this.state = state;
        transform.SetParent(dress.transform, false);
        transform.SetPositionAndRotation(state.placedPos, state.placedRot);
    }

    public void RotateInLocalFrame(Quaternion rotation)
    {
        state.placedRot = state.placedRot * rotation;
        transform.rotation = state.placedRot;
    }
}

public class AccessoryItemPath : AccessoryItem
{
}

public class PanelJoin
{
    public PatternPanel panel;
    public PatternPanel connectedPanel;
    public PanelJoinState state;

    public void GetStitched(float accuracy)
    {
        state.hasBeenStitched = true;
        state.accuracy = accuracy;
    }
}

public class PatternPanel : MonoBehaviour
{
    public GarmentComponent garmentComponent;
    public PanelState state;
    public Vector3 idealGrainDirection = Vector3.up;
    public bool beingCut;
    public GameObject lastPlacedOn;
    [SerializeField] private bool animating;
    [SerializeField] private GameObject worldObj;
    [SerializeField] private GameObject mannequinObj;
    [SerializeField] private Button inventoryButton;
    [SerializeField] private Collider2D patternCollider;

    public GameObject WorldObj => worldObj;
    public GameObject MannequinObj => mannequinObj;
    public Button InventoryButton => inventoryButton;
    public Collider2D PatternCollider => patternCollider;
    public bool HasBeenCut => state.hasBeenCut;
    public bool IsWorld3D => worldObj != null && worldObj.activeSelf;
    public bool VisibleOnMannequin => mannequinObj != null && mannequinObj.activeSelf;
    public bool IsOverlapping => false;
    private Component PatternRenderer => patternCollider;

    internal static PatternPanel Create(Dress dress, string name, GarmentComponent part, PanelState state)
    {
        var panelObject = new GameObject(name, typeof(PatternPanel));
        panelObject.transform.SetParent(dress.transform, false);
        PatternPanel panel = panelObject.GetComponent<PatternPanel>();
        panel.garmentComponent = part;
        panel.state = state;
        panel.worldObj = new GameObject("World", typeof(BoxCollider2D));
        panel.worldObj.transform.SetParent(panelObject.transform, false);
        panel.patternCollider = panel.worldObj.GetComponent<Collider2D>();
        panel.mannequinObj = new GameObject("Mannequin");
        panel.mannequinObj.transform.SetParent(panelObject.transform, false);
        panel.Show(state.hasBeenCut && !state.placedOnMannequin, state.placedOnMannequin);
        return panel;
    }

    public void ShowRepresentation2D(int index)
    {
        Show(false, false);
    }

    public void ShowRepresentation3D(bool a, bool b, bool c)
    {
        Show(true, false);
    }

    public void ShowRepresentationMannequin(bool animate)
    {
        state.placedOnMannequin = true;
        Show(false, true);
    }

    void Show(bool world, bool onMannequin)
    {
        if (worldObj != null)
        {
            worldObj.SetActive(world);
        }
        if (mannequinObj != null)
        {
            mannequinObj.SetActive(onMannequin);
        }
    }

    public void CutOutWithMaterial()
    {
        state.hasBeenCut = true;
        state.cutoutActive = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UndoCut()
    {
        state.hasBeenCut = false;
        state.cutoutActive = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGrainQuality(float quality)
    {
        state.grainQuality = quality;
    }

    void Update()
    {
    }
}

public class CutoutPatternPiece : MonoBehaviour
{
    public FabricPiece cutOutFrom;
    public PanelState sourceState;
}

public class Dress : MonoBehaviour
{
    public DressState state;
    public List<PanelJoin> panelJoins = new List<PanelJoin>();
    readonly List<PatternPanel> panelPieces = new List<PatternPanel>();
    readonly List<AccessoryItem> accessoryItems = new List<AccessoryItem>();
    Mannequin mannequin;

    public List<PatternPanel> PanelPieces => panelPieces;
    public List<AccessoryItem> AccessoryItems => accessoryItems;
    private AccessoryBatchRenderer AccessoryBatcher { get; set; }

    // Panels follow the parts' variants in the order bodice, skirt, collar, sleeves; seam i joins panels i and i + 1.
    public void Initialize(DressState state, bool preview, Mannequin mannequin)
    {
        this.state = state;
        this.mannequin = mannequin;
        int index = 0;
        foreach ((GarmentComponent part, int variant) in new (GarmentComponent, int)[] { (state.bodiceDefinition, state.bodiceVariant),
            (state.skirtDefinition, state.skirtVariant), (state.collarDefinition, state.collarVariant), (state.sleeveDefinition, state.sleeveVariant) })
        {
            if (part == null)
            {
                continue;
            }
            foreach (string name in part.GetVariant(variant).panels)
            {
                if (state.panelStates.Count <= index)
                {
                    state.panelStates.Add(new PanelState());
                }
                panelPieces.Add(PatternPanel.Create(this, name, part, state.panelStates[index++]));
            }
        }
        while (state.joinStates.Count < panelPieces.Count - 1)
        {
            state.joinStates.Add(new PanelJoinState());
        }
        for (int i = 0; i < state.joinStates.Count && i + 1 < panelPieces.Count; i++)
        {
            panelJoins.Add(new PanelJoin { panel = panelPieces[i], connectedPanel = panelPieces[i + 1], state = state.joinStates[i] });
        }
    }

    public IEnumerator LoadDresStateAsync()
    {
        if (mannequin != null)
        {
            transform.SetParent(mannequin.transform, false);
        }
        foreach (AccessoryItemState accessory in state.accessoryStates)
        {
            AccessoryItem item = Instantiate(accessory.definition.prefab);
            item.Init(accessory, this);
            accessoryItems.Add(item);
        }
        yield return null;
    }

    public void LoadPanelState(PatternPanel panel, PanelState state)
    {
        panel.state = state;
    }

    public void AddAccessory(AccessoryItem item)
    {
        accessoryItems.Add(item);
        state.accessoryStates.Add(item.state);
    }

    public void RemoveAccessory(AccessoryItem item)
    {
        accessoryItems.Remove(item);
        state.accessoryStates.Remove(item.state);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnsewPanel(PatternPanel panel)
    {
        foreach (PanelJoin join in panelJoins)
        {
            if (join.panel == panel || join.connectedPanel == panel)
            {
                join.state.hasBeenStitched = false;
            }
        }
        panel.state.hasBeenStitched = false;
        state.sewingComplete = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMannequinDisplayColor(MannequinDisplayColor color)
    {
        state.mannequinDisplayColor = color;
    }

    public bool DoesDressSatisfyCommission(QuestDefinition quest)
    {
        foreach (QuestRequirement requirement in quest.ActiveRequirements(PlayerProgress.Current))
        {
            if (!requirement.IsMet(this, quest))
            {
                return false;
            }
        }
        return true;
    }

    public float GetQualityScore(Measurements measurements)
    {
        float total = 0f;
        foreach (PanelJoinState join in state.joinStates)
        {
            total += join.accuracy;
        }
        return state.joinStates.Count == 0 ? 0f : total / state.joinStates.Count;
    }

    public static Dictionary<ItemTag, float> GetTagScoresForSketchbook(List<Fabric> fabrics, BodiceDefinition bodice,
        SkirtDefinition skirt, CollarDefinition collar, SleeveDefinition sleeve)
    {
        var scores = new Dictionary<ItemTag, float>();
        foreach (Fabric fabric in fabrics)
        {
            if (fabric == null)
            {
                continue;
            }
            foreach (TagWeight weight in fabric.tagWeights)
            {
                scores.TryGetValue(weight.tag, out float score);
                scores[weight.tag] = score + weight.weight;
            }
        }
        return scores;
    }
}
