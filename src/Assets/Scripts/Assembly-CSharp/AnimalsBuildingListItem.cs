/*
 * A list row offering another AnimalsBuilding as the destination for relocating animals. Clicking
 * it makes one Transfer call per animal from the old building to the new one, then closes the
 * enclosing RelocateAnimalsChooserModal. Hovering moves the camera to the candidate building and
 * adds an Outline to each of its meshes. Leaving the row, or destroying it, removes every Outline
 * under that building.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;
using cakeslice;

public class AnimalsBuildingListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public AnimalsBuilding m_AnimalsBuildingOld { get; private set; }
    public AnimalsBuilding m_AnimalsBuildingNew { get; private set; }
    private int m_AnimalsToRelocateNumber;

    public Color SelectionColor;

	[Header( "HUD Objects" )]
	public Text Name;
	public Image Icon;

    public void SetData(AnimalsBuilding animalsBuildingNew, AnimalsBuilding animalsBuildingOld, int animalsToRelocateNumber) {
        m_AnimalsBuildingNew = animalsBuildingNew;
        m_AnimalsBuildingOld = animalsBuildingOld;
        m_AnimalsToRelocateNumber = animalsToRelocateNumber;
        Icon.sprite = m_AnimalsBuildingNew.GetIconSmall;
		Name.text = m_AnimalsBuildingNew.DisplayName;
	}
		
	public void Click() {
        // If the count is zero or less, no Transfer is made, but the modal still closes.
        for (int i = 0; i < m_AnimalsToRelocateNumber; i++) {
            m_AnimalsBuildingOld.Transfer(m_AnimalsBuildingNew);
        }
        RelocateAnimalsChooserModal relocateAnimalsChooserModal = GetComponentsInParent<RelocateAnimalsChooserModal>().FirstOrDefault();
        if (relocateAnimalsChooserModal != null) {
            relocateAnimalsChooserModal.Close();
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        GameManager.CameraController.MoveCamera(m_AnimalsBuildingNew.transform, false);
        var allChildMeshRenderers = m_AnimalsBuildingNew.GetComponentsInChildren<MeshRenderer>();
        foreach (var childMeshRenderer in allChildMeshRenderers) {
            // Each hover adds a new Outline to every mesh. OnDestroy, which pointer exit also
            // calls, strips them again.
            var outlineComponent = childMeshRenderer.gameObject.AddComponent<Outline>();
            outlineComponent.color = 2;
        }
    }

    public void OnDestroy() {
        if (m_AnimalsBuildingNew != null) {
            var allChildOutlineComponents = m_AnimalsBuildingNew.GetComponentsInChildren<Outline>();
            foreach (var childOutlineComponent in allChildOutlineComponents) {
                Destroy(childOutlineComponent);
            }
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        OnDestroy();
    }
}
