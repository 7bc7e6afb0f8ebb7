/*
 * Base behaviour for draggable, stackable HUD windows. Show parents the modal under the shared
 * Modals container and closes every other opened modal that is not pinned, temporarily pinned, or
 * this modal's Context. It then centres the modal and registers it in OpenedModals as the focused
 * modal. Close does nothing while another opened modal names this one as its Context; otherwise it
 * unregisters the modal, cancels its tutorial and destroys it. The tutorial path has an order:
 * OnButtonTutorialClick saves the pin state and button sprite, and ButtonTutorialDefault restores
 * them. Each frame, Update handles the cancel key and rounds the positions of the scroll contents
 * that SetScrollRectFix collected.
 */
using System.Collections;
using I2.Loc;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Modal : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
    public TutorialPartId ModalTutorialPartId;
    private TutorialCampaign ModalTutorial;
    private Sprite SpriteTutorial;
    /// <summary>
    /// Pin state from before the tutorial forced a pin. ButtonTutorialDefault copies it back, so
    /// calling that method without a prior tutorial click unpins the modal.
    /// </summary>
    private bool WasPinned;
    /// <summary>
    /// Holds the first child of each ScrollRect viewport. SetScrollRectFix rebuilds it on every
    /// Show, and Update rounds these each frame.
    /// </summary>
    private List<Transform> ScrollContainerList = new List<Transform>();

    public bool IsPinned { get; set; }
    /// <summary>
    /// Show's sweep spares this modal like IsPinned, but the cancel key in Update and CloseAll
    /// check only IsPinned.
    /// </summary>
    public bool IsTemporaryPinned { get; set; }
    public bool IsVisible => gameObject.activeSelf;

    /// <summary>
    /// Bloqueia o movimento dos modais
    /// </summary>
    public bool DragLock { get; set; }

    /// <summary>
    /// Only PointerTutorial components on active descendants get the id, because
    /// GetComponentsInChildren is called without includeInactive.
    /// </summary>
    public void SetTutorial(TutorialPartId tutorialPartId) {
        ModalTutorialPartId = tutorialPartId;

        //Caso ele possua algum filho que é utilizado como pointer no tutorial eu atribuo ele ao id também
        var pointerTutorialArray = GetComponentsInChildren<PointerTutorial>();

        foreach (var pointerTutorial in pointerTutorialArray) {
            pointerTutorial.tutorialPartId = tutorialPartId;
        }
    }

    /// <summary>
    /// A pinned modal ignores the cancel input. An unpinned one closes on it, and subclasses may
    /// override Close to do more.
    /// </summary>
    public virtual void Update() {
        if (!IsPinned && InputExtension.IsCancel)
            Close();

        FixBlinkContainersUI();
    }

    private void FixBlinkContainersUI() {
        foreach (var container in ScrollContainerList) {
            if (container == null || !container.gameObject.activeSelf) continue;
            // Rounds each axis to a whole unit, so (12.6, -3.4, 0) becomes (13, -3, 0). Destroyed
            // or inactive containers are skipped.
            container.localPosition = new Vector3(Mathf.RoundToInt(container.localPosition.x), Mathf.RoundToInt(container.localPosition.y), Mathf.RoundToInt(container.localPosition.z));
        }
    }

    /// <summary>
    /// Single-transform variant for subclasses, using the same rounding.
    /// </summary>
    protected void FixBlinkContainersUI(Transform gameObjectToFix) {
        gameObjectToFix.localPosition = new Vector3(Mathf.RoundToInt(gameObjectToFix.localPosition.x), Mathf.RoundToInt(gameObjectToFix.localPosition.y), Mathf.RoundToInt(gameObjectToFix.localPosition.z));
    }

    /// <summary>
    /// Show never closes the modal named here. That modal's own Close refuses while this one is
    /// still in OpenedModals.
    /// </summary>
    public Modal Context { get; set; }

    public void Start() {
        GameManager.EnhanceScrollRect(gameObject);

        GameManager.FixChinesTextUI(gameObject);

        // The coroutine loops until this object is destroyed.
        StartCoroutine(RemoveEventTriggersCoroutine());
    }

    public void Pin () {
        IsPinned = !IsPinned;

        // Find with a plain name searches direct children only, and the toggle is synced only when
        // found.
        var pin = gameObject.transform.Find ("Button-Pin");

        if (pin != null) {
            var pinToggle = pin.GetComponent<Toggle> ();

            if (pinToggle != null) {
                pinToggle.isOn = IsPinned;
            }
        }
    }

    public virtual void ShowOnMap () {

    }

    public void OnButtonTutorialClick()
    {     
        //Mostra o Tutorial da Modal
        ModalTutorial = GameManager.ShowTutorial(ModalTutorialPartId, this);
        // When no tutorial is returned, pin, drag lock and button stay untouched.
        if (ModalTutorial == null) return;

        //Muda valor Ispinned para true se não estiver
        WasPinned = IsPinned;
        IsPinned = true;

        //Coloca a Modal ao lado do Tutorial
        ModalPositionBesideTutorial();

        //Troca Botão para ser clicada para o Trocar para OK
        Transform buttonTutorial = null;
        // Find is called on each direct child, so the button is looked up among grandchildren, and
        // the first match wins.
        foreach (Transform child in gameObject.transform)
        {
            buttonTutorial = child.transform.Find("Button-Tutorial");
            if (buttonTutorial != null) break;
        }

        if (buttonTutorial != null)
        {
            var tutorialButton = buttonTutorial.GetComponent<Button>();
            if (tutorialButton != null)
            {
                //Botão nao pode Interagir
                tutorialButton.enabled = false;
            }
            
            var buttonTutorialImage = buttonTutorial.GetComponent<Image>();
            if (buttonTutorialImage != null)
            {
                // The sprite is stored and swapped only when both a Button and an Image exist;
                // otherwise SpriteTutorial keeps its earlier value.
                if (tutorialButton != null)
                {
                    //Guarda icone normal do botão de Tutorial
                    SpriteTutorial = buttonTutorialImage.sprite;
                    //Troca icone normal para o Pressed
                    buttonTutorialImage.sprite = tutorialButton.spriteState.pressedSprite;
                }
            }
        }
        
        //Trava Movimento para nao Interferir no Arrow do Tutorial
        DragLock = true;
    }

    /// <summary>
    /// Undoes OnButtonTutorialClick: it re-enables the button, puts back the stored sprite,
    /// restores IsPinned from WasPinned and releases DragLock.
    /// </summary>
    public void ButtonTutorialDefault()
    {
        //Volta Botão de Tutorial ao normal
        Transform buttonTutorial = null;
        foreach (Transform child in gameObject.transform)
        {
            buttonTutorial = child.transform.Find("Button-Tutorial");
            if (buttonTutorial != null) break;
        }

        if (buttonTutorial != null)
        {
            var tutorialButton = buttonTutorial.GetComponent<Button>();
            if (tutorialButton != null)
            {
                tutorialButton.enabled = true;
            }

            var buttonTutorialImage = buttonTutorial.GetComponent<Image>();
            if (buttonTutorialImage != null)
            {
                if (tutorialButton != null)
                {
                    buttonTutorialImage.sprite = SpriteTutorial;
                }
            }
        }

        //Volta a IsPinned
        IsPinned = WasPinned;

        //Destrava movimento
        DragLock = false;
    }

    public virtual void Show(Vector3? position = null, bool fixScale = true, bool modalSetParent = true)
    {
        if (modalSetParent)
            transform.SetParent(GameManager.UIModelView.Modals);

        gameObject.SetActive(true);
        // Fecha todos os modais que não estejam pinnados:

        for (var i = GameManager.UIModelView.OpenedModals.Count - 1; i >= 0; i--)
        {
            var modal = GameManager.UIModelView.OpenedModals[i];
            if (modal.IsPinned || modal.IsTemporaryPinned || modal == this) continue;
            if (Context == null || Context != modal)
                modal.Close();
        }

        // Drawn on top, then centred on its anchors with a centred pivot.
        transform.SetAsLastSibling();
        var rt = gameObject.GetComponent<RectTransform>();

        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        
        if (fixScale)
            rt.transform.localScale = new Vector3(1, 1, 1);

        // Registered after the sweep, so it also becomes the focused modal.
        GameManager.UIModelView.OpenedModals.Add(this);
        GameManager.UIModelView.CurrentFocusedModal = this;

        SetScrollRectFix();
    }

    public void SetScrollRectFix() {
        ScrollContainerList.Clear();

        // Includes inactive ScrollRects. The content is taken as the viewport's first child, and
        // ScrollRects without a viewport are skipped.
        var scrollers = GetComponentsInChildren<ScrollRect>(true);
        foreach (var scrollRect in scrollers) {

            //Fix The Scroller Content List
            if (scrollRect.viewport == null)
                continue;

            var scrollRectContainer = scrollRect.viewport.transform.GetChild(0);
            if (scrollRectContainer == null)
                continue;

            ScrollContainerList.Add(scrollRectContainer);
        }
    }

    #region Input

    public void OnPointerDown(PointerEventData eventData) {
        if (GameManager.UIModelView == null) return;
        var curr = GameManager.UIModelView.CurrentFocusedModal;
        // While one of these chooser modals has focus, clicking another modal neither raises nor
        // focuses it.
        if (curr is StaffChooserModal || curr is GarageChooserModal || curr is MachineChooserModal || curr is ResourceChooserModal) return;
        transform.SetAsLastSibling();
        GameManager.UIModelView.CurrentFocusedModal = this;
    }

    #endregion

    public virtual void Close() {

        // Unity's null check catches a modal already destroyed.
        if (this == null || gameObject == null)
            return;

        for (var i = 0; i < GameManager.UIModelView.OpenedModals.Count; i++) {
            var modal = GameManager.UIModelView.OpenedModals[i];
            // Any opened modal still using this one as Context keeps it alive, and Close then has
            // no effect.
            if (modal != null && modal.Context == this) {
                return; //Context exists in other Modal
            }

        }

        GameManager.UIModelView.OpenedModals.Remove(this);
        if (GameManager.UIModelView.CurrentFocusedModal == this)
            GameManager.UIModelView.CurrentFocusedModal = null;

        //Fecha Tutorial
        if (ModalTutorial != null)
        {
            ModalTutorial.GetComponent<TutorialCampaign>().OnButtonCancel();
        }
        
        // Deactivated first so it disappears now, since Destroy completes only at the end of the
        // frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    public void ModalPositionBesideTutorial()
    {
        //Pega os Dados da Modal
        var modalBoardOffset = 500f; 
        var rectTransform = GetComponent<RectTransform>();
        var modalBoardWidth = rectTransform.rect.width;
        var modalBoardwithOffset = modalBoardWidth - modalBoardOffset;
        // Target x is half of width minus 500. For example, width 1200 gives (1200-500)*0.5 = 350,
        // and width 400 gives -50.
        modalBoardwithOffset *= 0.5f;                

        //Efeito Lerp para a modal
        var newPos = new Vector3(modalBoardwithOffset, 0, 0);
        StartCoroutine(MoveModal(newPos)); 
    }

    private IEnumerator MoveModal(Vector3 newPosition)
    {
        //Trava Pixel Perfect da Interface para poder mover a Modal pelo código
        GameManager.UIModelView.Canvas.pixelPerfect = false;

        var w8 = new WaitForEndOfFrame();

        // Each frame covers 15% of the remaining gap and stops once the squared distance is 0.1 or
        // less. Pixel-perfect stays off for the whole slide and is restored one frame later.
        while (Vector3.SqrMagnitude(transform.localPosition - newPosition) > 0.1f) {
            GameManager.UIModelView.Canvas.pixelPerfect = false; // Trava Pixel Perfect da Interface para nao dar conflito na Modal
            transform.localPosition = Vector3.Lerp(transform.localPosition, newPosition, .15f);
            yield return w8;
        }

        yield return w8;
        GameManager.UIModelView.Canvas.pixelPerfect = true;
    }

    public virtual void Refresh() { }

    /// <summary>
    /// Treats world corners as screen pixels and pulls the modal back inside a 10-pixel margin. For
    /// example, with sizeDelta.x 600 and the left corner at x 4, pos.x becomes 310. If the modal is
    /// wider than the screen, the right-edge rule runs last and wins.
    /// </summary>
    private void ResetPos() {
        var screenRect = new Rect(0, 0, Screen.width, Screen.height);
        var rectTransform = GetComponent<RectTransform>();
        var fourCornersArray = new Vector3[4];
        rectTransform.GetWorldCorners(fourCornersArray);
        var pos = transform.position;
        if (fourCornersArray[0].x < 10 || fourCornersArray[2].x < 10)
            pos.x = rectTransform.sizeDelta.x / 2.0f + 10;
        if (fourCornersArray[0].x > Screen.width - 10 || fourCornersArray[2].x > Screen.width - 10)
            pos.x = Screen.width - rectTransform.sizeDelta.x / 2.0f - 10;
        if (fourCornersArray[0].y < 10 || fourCornersArray[2].y < 10)
            pos.y = rectTransform.sizeDelta.y / 2.0f + 10;
        if (fourCornersArray[1].y > Screen.height - 10 || fourCornersArray[3].y > Screen.height - 10)
            pos.y = Screen.height - rectTransform.sizeDelta.y / 2.0f - 10;

        transform.position = pos;
    }

    public static void CloseAll() {
        // Only active modals are found. IsTemporaryPinned does not spare them here, and
        // Context-protected ones may stay open.
        var all = GameManager.UIModelView.Modals.GetComponentsInChildren<Modal>();
        foreach (var m in all)
            if (!m.IsPinned)
                m.Close();
    }
    
    public IEnumerator RemoveEventTriggersCoroutine()
    {
        while (true) {
            // Prevent new objects created on html from being unfocusable
            var evenTriggers = this.GetComponentsInChildren<EventTrigger>(false).ToArray();
            for (var i = evenTriggers.Count() - 1; i >= 0; i--)
                if (evenTriggers[i] != null)
                    Destroy(evenTriggers[i]);

            yield return new WaitForSecondsRealtime(1);
        }
    }
    
    private Vector3 startPosition;
    private Vector3 posDiff;

    public void OnBeginDrag(PointerEventData eventData) {
        if (DragLock) return;

        // Only the left mouse button starts a drag. ResetPos runs before the grab offset is taken,
        // so the offset is measured from the clamped position.
        if (Input.GetMouseButton(0)) {
            if (GameManager.UIModelView != null && GameManager.UIModelView.Canvas != null)
                GameManager.UIModelView.Canvas.pixelPerfect = false;
            ResetPos();
            posDiff = transform.position - Input.mousePosition;
            startPosition = transform.position;
        }
    }

    public void OnDrag(PointerEventData eventData) {
        if (DragLock) return;

        if (Input.GetMouseButton(0)) {
            var preMove = transform.position;
            // Keeps the grab offset, so the modal moves with the cursor without jumping to it.
            transform.position = Input.mousePosition + posDiff;
            var screenRect = new Rect(0, 0, Screen.width, Screen.height);
            var rectTransform = GetComponent<RectTransform>();
            var fourCornersArray = new Vector3[4];
            rectTransform.GetWorldCorners(fourCornersArray);
        }
    }

    /// <summary>
    /// Turns pixel-perfect back on after every drag, even one DragLock blocked.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData) {
        if (GameManager.UIModelView != null && GameManager.UIModelView.Canvas != null)
            GameManager.UIModelView.Canvas.pixelPerfect = true;
    }
}
