/*
 * Base modal for a selected building. Show marks the building as having an active modal. A
 * building still being built hides this modal and opens a BuildingConstructionModal instead, when
 * it is either not an OwnersBuilding or is of size S. Otherwise Show fills the icon and name and
 * adds an outline. The outline copies each mesh renderer of the building, lifts its vertices to at
 * least terrain height, and attaches a cakeslice Outline to the copy. OnDestroy removes those
 * copies and any other Outline components and clears the active flag. Update lets Tab jump to the
 * next building from LogisticManager.
 */
using Assets.Scripts.Buildings;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class BuildingModal : Modal {
    public Building Building { get; protected set; }

    public Image BuildingIcon;
    public Text BuildingName;

    public void Show(Building b) {
        transform.localScale = Vector3.one;
        Building = b;
        Building.ModalActive = true;
        if (Building.IsBeingBuilt) {
            var ob = Building as OwnersBuilding;
            // A failed cast (any other Building type) or size S leads to the construction modal.
            // StopAllCoroutines halts coroutines that a subclass started in its SetData before
            // calling this Show.
            if (ob == null || ob.BuildingSize == BuildingSize.S) {
                gameObject.SetActive(false);
                BuildingConstructionModal.Instantiate(b);
                StopAllCoroutines();
                return;
            }
        }

        if (BuildingIcon != null) {
            BuildingIcon.sprite = Building.GetIconSmall;
        }

        if (BuildingName != null) {
            BuildingName.text = Building.DisplayName;
        }

        base.Show();
        AddOutline();
    }

    void AddOutline() {
        var renderers = Building.GetComponentsInChildren<MeshRenderer>();

        foreach (var iter in renderers) {
            var meshFilter = iter.GetComponent<MeshFilter>();
            // Renderers without a shared mesh are skipped, as are meshes under an Animal, so
            // animals inside the building get no outline.
            if (meshFilter.sharedMesh == null) {
                continue;
            }

            if (meshFilter.GetComponentInParent<Assets.Scripts.AI.Animal>() != null) continue;


            var meshRend = iter.gameObject;
            // The copy is parented under the original with its world position kept. Its children
            // are removed so nested renderers are not duplicated again.
            GameObject newOutline = GameObject.Instantiate(meshRend.gameObject, meshRend.transform, true);
            newOutline.name = newOutline.name + "OutlineCopy";
            newOutline.transform.RemoveAllChilds(false);

            // Reading .mesh gives the copy its own mesh instance, so the vertex edits below leave
            // the shared original mesh untouched.
            Mesh mesh = newOutline.GetComponent<MeshFilter>().mesh;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) {
                // Each vertex goes to world space, is raised to the sampled terrain height if it
                // lies below it, and comes back to local space. For example, a vertex at world y
                // 1.2 over terrain at 1.5 ends at 1.5, while one at 2.0 stays at 2.0.
                Vector3 temp = newOutline.transform.TransformPoint(vertices[i]);
                float height = Mathf.Max(temp.y, TerrainGenerator.SampleHeight(temp, true));
                temp = new Vector3(temp.x, height, temp.z);

                vertices[i] = newOutline.transform.InverseTransformPoint(temp);
            }

            mesh.vertices = vertices;

            newOutline.gameObject.AddComponent<cakeslice.Outline>().color = 2;
            // The copy's plain renderer is turned off, so the building's geometry is not drawn
            // twice.
            newOutline.gameObject.GetComponent<MeshRenderer>().enabled = false;
        }
    }

    public new void Close() {
        if (GameManager.UIModelView != null) {
            GameManager.UIModelView.HideProjector();
        }

        GameManager.UIModelView.HideProjector();
        base.Close();
    }

    public override void ShowOnMap() {
        GameManager.CameraController.MoveCamera(Building.transform);
    }

    public void Demolish() {
        Destroy(Building.gameObject);
        Close();
    }

    protected void OnDestroy() {
        if (Building == null) {
            return;
        }

        var outlines = Building.GetComponentsInChildren<cakeslice.Outline>();
        foreach (var iter in outlines) {
            // Copies made by AddOutline are found by their name suffix and destroyed whole; any
            // other Outline is removed as a component only.
            if (iter.gameObject.name.Contains("OutlineCopy")) {
                Destroy(iter.gameObject);
            }
            else {
                Destroy(iter);
            }
        }

        Building.ModalActive = false;
    }

    public void RenovationOnClick() {
        Building.RenovationStageFun();
        Close();
    }

    public bool HasUpgrade(string name) {
        return Building.HasUpgrade(name);
    }

    public void AddUpgrade(string name) {
        Building.AddUpgrade(name, 0);
    }

    public override void Update() {
        base.Update();
        // Tab is ignored while the modal is pinned. Otherwise the camera moves to the next
        // building, that building opens its modal, and this one closes; if there is no next
        // building, nothing happens.
        if (Building != null && !IsPinned && Input.GetKeyDown(KeyCode.Tab)) {
            var next = LogisticManager.Instance.GetNextBuilding(this.Building);
            if (next == null) {
                return;
            }

            GameManager.CameraController.MoveCamera(next.transform.position);
            next.ShowModal();
            Close();
        }
    }
}
