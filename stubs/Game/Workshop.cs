// Stands in for the game's workshop stations (Assembly-CSharp): cutting room, sewing, mannequin, inventory and accessory placement.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Framework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Takes a dress through cutting, placing and sewing with plain UI buttons. In the cutting scene
/// the sidebar rebuilds its buttons whenever the active dress, its count of uncut panels or the
/// owned fabric rolls change: a roll button lays that fabric on the table, and a pattern button
/// cuts the panel from it and puts it straight onto the mannequin, or does nothing while no fabric
/// is laid out. The mannequin scene likewise rebuilds a sew button for each unsewn seam whose two
/// panels are both placed. Pressing one hands the seam to the sewing controller, which switches to
/// the sewing scene; the first frame the sew button is held records the seam at full accuracy and
/// returns to the mannequin. A fully sewn dress can then be finished, which opens the photo scene.
/// </summary>
public class FabricUsageCounter
{
    public float FabricStartOffset { get; set; }
}

public class FabricScissors : MonoBehaviour
{
    [SerializeField] private Collider2D scissorsCollider;
    [SerializeField] private float dragHeight;
    private PatternPanel _highlightedPiece;
    bool selected;

    public bool Selected => selected;

    public void ActivateScissors(bool active)
    {
        selected = active;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        selected = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        selected = false;
    }
}

public class CuttingRoom : SingletonBehaviour<CuttingRoom>
{
    [SerializeField] private FabricScissors fabricScissors;
    [SerializeField] private GameObject fabricDisplay;
    private FabricPiece _displayedFabricPiece;
    private List<CutoutPatternPiece> _cutOutPieces = new List<CutoutPatternPiece>();
    private float _unrollCurrentExtent;
    private float _unrollTargetExtent;
    bool busyCutting;

    public List<CutoutPatternPiece> CutOutPieces => _cutOutPieces;
    public GameObject Fabric => fabricDisplay;
    private bool BusyCutting => busyCutting;
    private Rect FabricRect => new Rect(0f, 0f, _unrollCurrentExtent, 1f);
    private FabricUsageCounter FabricUsageCounter { get; } = new FabricUsageCounter();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFabricSelected(InventoryItem item)
    {
        _displayedFabricPiece = item.FabricPiece;
        UpdateDisplayedFabric();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CutOutFabric(PatternPanel panel)
    {
        if (_displayedFabricPiece == null)
        {
            return;
        }
        panel.CutOutWithMaterial();
        panel.state.fabric = _displayedFabricPiece.fabric;
        // No dragging here: the cut piece goes straight onto the mannequin.
        panel.ShowRepresentationMannequin(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscardFabricSlice(float end, bool animate)
    {
        if (_displayedFabricPiece != null)
        {
            _displayedFabricPiece.length = System.Math.Max(0f, _displayedFabricPiece.length - end);
        }
        FabricUsageCounter.FabricStartOffset = 0f;
    }

    public void PanRight(float amount)
    {
        _unrollTargetExtent += amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RecreateAllCutouts()
    {
    }

    private void UpdateDisplayedFabric()
    {
        _unrollTargetExtent = _displayedFabricPiece == null ? 0f : _displayedFabricPiece.length;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator ReturnToInventoryAnimation(PatternPanel panel)
    {
        panel.ShowRepresentation2D(-1);
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleSelectionAndDrag()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        _unrollCurrentExtent = _unrollTargetExtent;
        HandleSelectionAndDrag();
    }
}

public class SewButton : MonoBehaviour
{
}

public class SewingSpeedControl : MonoBehaviour
{
    [SerializeField] private float speedSetting = 1f;

    public float SpeedSetting => speedSetting;
}

public class SewingController : MonoBehaviour
{
    [SerializeField] private Camera sewCamera;
    [SerializeField] private MeshFilter patternLineMeshFilter;
    [SerializeField] private SewingSpeedControl speedControl;
    const int StitchesPerSeam = 1;
    PanelJoin join;
    float accuracyTotal;
    int stitches;

    private float AverageAccuracy => stitches == 0 ? 0f : accuracyTotal / stitches;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeWith(PanelJoin join)
    {
        this.join = join;
        accuracyTotal = 0f;
        stitches = 0;
        GameManager.Instance.SetScene(GameManager.Scene.Sewing, false);
    }

    public void ConstructSewingLine(PanelJoin join, out List<PanelJoin> line, out PatternPanel panel)
    {
        line = new List<PanelJoin> { join };
        panel = join.panel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddStitch(float accuracy)
    {
        accuracyTotal += accuracy;
        stitches++;
        if (stitches >= StitchesPerSeam)
        {
            Finish(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Finish(bool completed)
    {
        if (completed && join != null)
        {
            join.GetStitched(AverageAccuracy);
            GameManager.Instance.CheckDressCompletion();
        }
        join = null;
        GameManager.Instance.SetScene(GameManager.Scene.Mannequin, false);
    }

    // The machine runs while the sew button is held: one stitch a frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (join != null && InputReader.SewButton)
        {
            AddStitch(1f);
        }
    }
}

public class MannequinScene : SingletonBehaviour<MannequinScene>
{
    class JoinUI
    {
        public SewButton button;
        public bool animationDone;
    }

    public Mannequin mannequin;
    [SerializeField] private SewingController sewingController;
    [SerializeField] private GameObject finishDressPrompt;
    [SerializeField] private GameObject photoButton;
    [SerializeField] private Transform sewButtonHolder;
    private Dictionary<PanelJoin, JoinUI> _joinUI = new Dictionary<PanelJoin, JoinUI>();
    string sewnSignature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishDress()
    {
        GameManager.Instance.activeDress.state.finished = true;
        if (finishDressPrompt != null)
        {
            finishDressPrompt.SetActive(false);
        }
        GameManager.Instance.SetScene(GameManager.Scene.Photo, false);
    }

    // A seam whose two panels are on the mannequin and that is not sewn yet gets a sew button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSewButtons(bool animate)
    {
        foreach (PanelJoin old in new List<PanelJoin>(_joinUI.Keys))
        {
            DestroyJoinUI(old);
        }
        Dress dress = GameManager.Instance.activeDress;
        if (dress == null)
        {
            return;
        }
        for (int i = 0; i < dress.panelJoins.Count; i++)
        {
            PanelJoin join = dress.panelJoins[i];
            if (join.state.hasBeenStitched || !join.panel.state.placedOnMannequin || !join.connectedPanel.state.placedOnMannequin)
            {
                continue;
            }
            string label = "Sew seam " + (i + 1);
            SewButton button = StandInScenes.ButtonNamed(label, sewButtonHolder, label, () => sewingController.InitializeWith(join)).gameObject.AddComponent<SewButton>();
            _joinUI[join] = new JoinUI { button = button, animationDone = true };
        }
    }

    private void UpdateScores()
    {
    }

    private void Show()
    {
        gameObject.SetActive(true);
    }

    private void DestroyJoinUI(PanelJoin join)
    {
        if (_joinUI.TryGetValue(join, out JoinUI ui))
        {
            if (ui.button != null)
            {
                Destroy(ui.button.gameObject);
            }
            _joinUI.Remove(join);
        }
    }

    // The sew buttons follow the dress's seams and placed panels; a sewn dress offers to be finished, a
    // finished one the photo studio.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Dress dress = GameManager.Instance.activeDress;
        finishDressPrompt.SetActive(dress != null && dress.state.sewingComplete && !dress.state.finished);
        photoButton.SetActive(dress != null && dress.state.finished);
        string sewn = dress == null ? "" : dress.GetInstanceID() + "/" + dress.panelJoins.FindAll(j => j.state.hasBeenStitched).Count
            + "/" + dress.PanelPieces.FindAll(p => p.state.placedOnMannequin).Count;
        if (sewn != sewnSignature)
        {
            sewnSignature = sewn;
            UpdateSewButtons(false);
        }
    }
}

public class SharedPanelInteractor : SingletonBehaviour<SharedPanelInteractor>
{
    [SerializeField] private Camera interactionCamera;
    PatternPanel selected;
    PatternPanel dragging;

    public Camera InteractionCamera => interactionCamera;
    public PatternPanel SelectedPanel => selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDrag(PatternPanel panel)
    {
        dragging = panel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDrag()
    {
        dragging = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunDrag()
    {
        if (dragging != null)
        {
            dragging.transform.position = GetMouseWorldPosition2D();
        }
    }

    private Vector3 GetMouseWorldPosition2D()
    {
        Vector3 position = interactionCamera == null ? Input.mousePosition : interactionCamera.ScreenToWorldPoint(Input.mousePosition);
        position.z = 0f;
        return position;
    }

    private void Select(PatternPanel panel, bool fromInventory)
    {
        selected = panel;
    }

    private void ClearSelection()
    {
        selected = null;
    }
}

public class PatternRotationKnob : SingletonBehaviour<PatternRotationKnob>
{
    private bool _isDragging;
    private bool _isMouseOver;

    public bool IsDragging => _isDragging;
    private PatternPanel SelectedPiece => SingletonBehaviour<SharedPanelInteractor>.HasInstance ? SingletonBehaviour<SharedPanelInteractor>.Instance.SelectedPanel : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerDown(PointerEventData eventData)
    {
        _isDragging = SelectedPiece != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerUp(PointerEventData eventData)
    {
        _isDragging = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class AccessoryPlacementController : MonoBehaviour
{
    AccessoryItem selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SelectItem(AccessoryItem item)
    {
        selected = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeselectItem()
    {
        selected = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PickUpSelectedSimple(AccessoryItem item)
    {
        item.state.placed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MoveAlongSurface(AccessoryItem item, Vector3 point, Vector3 normal)
    {
        item.state.placedPos = point;
        item.state.surfaceNormal = normal;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInventoryAccessoryPressed(AccessoryDefinition definition)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryCopyItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CopySelectedItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeleteSimpleItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeletePathItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReturnSelectedItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PickUpPathNode()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BeginExtend()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeletePathEndNode()
    {
    }
}

public class InventoryButtonIcon : MonoBehaviour
{
    [SerializeField] private Transform parent;
}

public class InventoryItem : MonoBehaviour
{
    [SerializeField] private AccessoryDefinition accessory;
    [SerializeField] private FabricPiece fabricPiece;

    public AccessoryDefinition Accessory => accessory;
    public FabricPiece FabricPiece => fabricPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerDown(PointerEventData eventData)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick(PointerEventData eventData)
    {
        if (fabricPiece != null && SingletonBehaviour<CuttingRoom>.HasInstance)
        {
            SingletonBehaviour<CuttingRoom>.Instance.OnFabricSelected(this);
        }
    }
}

public class SidebarInventory : SingletonBehaviour<SidebarInventory>
{
    public enum Tab
    {
        Fabric,
        PATTERN,
        Accessories,
        ACCESSORIES = Accessories
    }

    [SerializeField] private GameObject holder;
    readonly List<PatternPanel> patterns = new List<PatternPanel>();
    Tab currentTab;
    string shown;

    public Tab CurrentTab => currentTab;

    public void SetTab(Tab tab)
    {
        currentTab = tab;
    }

    public void SelectFabricTab()
    {
        SetTab(Tab.Fabric);
    }

    public void AddPattern(PatternPanel panel, bool animate)
    {
        panel.ShowRepresentation2D(-1);
        if (!patterns.Contains(panel))
        {
            patterns.Add(panel);
        }
    }

    public void RefreshFabrics()
    {
        shown = null;
    }

    // At the cutting table the sidebar holds the shop's fabric rolls (a click lays one on the table) and the
    // active dress's uncut patterns (a click cuts one out of the fabric on the table).
    private void Update()
    {
        bool cutting = GameManager.Instance.CurrentScene == GameManager.Scene.Cutting;
        holder.SetActive(cutting);
        Dress dress = GameManager.Instance.activeDress;
        List<FabricPiece> rolls = PlayerProgress.Current.ownedFabricPieces;
        string contents = (dress == null ? "" : dress.GetInstanceID() + "/" + dress.PanelPieces.FindAll(p => !p.state.hasBeenCut).Count)
            + "/" + string.Join(",", rolls.ConvertAll(r => r.GetHashCode().ToString()).ToArray());
        if (!cutting || contents == shown)
        {
            return;
        }
        shown = contents;
        foreach (Transform item in holder.transform)
        {
            Destroy(item.gameObject);
        }
        foreach (FabricPiece roll in rolls)
        {
            if (roll.fabric == null)
            {
                continue;
            }
            Button button = StandInScenes.ButtonNamed(roll.fabric.name, holder.transform, roll.fabric.name, null);
            InventoryItem item = button.gameObject.AddComponent<InventoryItem>();
            StandInScenes.Set(item, "fabricPiece", roll);
            button.onClick.AddListener(() => item.OnPointerClick(null));
        }
        if (dress == null)
        {
            return;
        }
        foreach (PatternPanel panel in dress.PanelPieces)
        {
            if (!panel.state.hasBeenCut)
            {
                StandInScenes.ButtonNamed(panel.name, holder.transform, panel.name, () => SingletonBehaviour<CuttingRoom>.Instance.CutOutFabric(panel));
            }
        }
    }

    public void RefreshAccessories()
    {
    }
}
