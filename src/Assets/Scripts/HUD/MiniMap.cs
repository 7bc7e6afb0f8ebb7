/*
 * Draws a top-down minimap. A camera that is off by default renders the user field into a
 * RenderTexture on the base layer, while buildings, fields and roads are painted as colored
 * rectangles onto three Texture2D layers. Init must run once the user field exists, because it
 * sets the world origin and the world-units-per-pixel densities that MapVector, the Add methods
 * and click handling all share. Until then the densities are zero and the Add methods draw
 * nothing. LateUpdate moves and turns the camera marker while the map is visible, and clicks
 * convert map pixels back into world positions for the game camera.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MiniMap : UnitySingleton<MiniMap>, IPointerClickHandler
{
    public RawImage BaseLayer;
    public RawImage BuildingsLayer;
    public RawImage FieldsLayer;
    public RawImage RoadsLayer;
    public Image Camera;
    public Image PointerHelper;

    private Vector2 _size;

    /// <summary>
    /// World X and Z of the owned area's minimum corner; _minY holds Z, because the map's vertical
    /// axis is world Z.
    /// </summary>
    public float _minX;
    public float _minY;

    /// <summary>
    /// World units per texture pixel on each axis, set by Init and zero before that.
    /// </summary>
    public float _xDensity;
    public float _yDensity;

    private Animator _animator;
    private Canvas _canvas;

    private RenderTexture rt;

    public Camera ScreenCamera;

    private CameraController camera;

    public bool Visible;

    public void Awake()
    {
        // Without the buildings layer the whole setup is skipped, which leaves the camera
        // reference unset, so LateUpdate then returns at once.
        if (BuildingsLayer == null) { return; }

        ClearTexture(BuildingsLayer);
        ClearTexture(FieldsLayer);
        ClearTexture(RoadsLayer);

        _animator = GetComponent<Animator>();
        var canvas = GameObject.Find("Canvas");
        if (canvas != null)
        {
            _canvas = canvas.GetComponent<Canvas>();
        }

        // The render texture takes the buildings layer's pixel size, so the base image lines up
        // with the painted layers.
        rt = new RenderTexture(BuildingsLayer.texture.width, BuildingsLayer.texture.height, 1);
        ScreenCamera.targetTexture = rt;
        BaseLayer.texture = rt;

        SetCamera();

        camera = GameManager.CameraController;
        // The camera stays off until ToggleMap shows the map.
        ScreenCamera.enabled = false;
    }

    public void SetCamera()
    {
        if (TerrainGrid.Instance == null || TerrainGrid.Instance.UserField == null) { return; }

        var b = TerrainGrid.Instance.UserField.OwnedBounds;
        // Places the camera 200 units above the owned area's center; orthographicSize is half the
        // view height, so the larger half-extent keeps the whole area in view.
        ScreenCamera.transform.position = b.center + Vector3.up * 200;
        ScreenCamera.orthographicSize = Mathf.Max(b.extents.x, b.extents.z);
    }

    public void Init()
    {
        if (BuildingsLayer == null || TerrainGrid.Instance == null || TerrainGrid.Instance.UserField == null) { return; }

        _size = new Vector2(BuildingsLayer.texture.width, BuildingsLayer.texture.height);
        var bounds = TerrainGrid.Instance.UserField.OwnedBounds;
        _minX = bounds.min.x;
        _minY = bounds.min.z;
        // Example: owned bounds 512 units wide on a 256-pixel texture give _xDensity 2.
        _xDensity = bounds.size.x / _size.x;
        _yDensity = bounds.size.z / _size.y;
    }

    public void LateUpdate()
    {
        if (camera == null) { return; }

        // Cancel input in free camera undoes EnablePhotoMode: free camera goes off, the canvas and
        // user field are shown, and the menu leaves photo mode.
        if(camera.FreeCamera == true && !InputExtension.EscapeInterrupted && InputExtension.IsCancel)
        {
            camera.FreeCamera = false;
            _canvas.enabled = true;
            var ui = GameManager.UIModelView;
            if (ui != null)
            {
                ui.Menu.PhotoMode(false);
                ui.SetIsPhotoMode(false);
            }
            TerrainGrid.Instance.UserField.SetActive(true);
        }

        if (!Visible) { return; }

        if (BuildingsLayer == null) { return; }
        if (camera == null) { return; }

        var p = GameManager.CameraController.transform.position;
        // MapVector's pixel coordinates are used directly as the marker's anchored position.
        Vector2 pos = this.MapVector(p.x, p.z);
        Vector2 min = new Vector2(pos.x - 1f, pos.y - 1f);
        Vector2 max = new Vector2(pos.x + 1f, pos.y + 1f);
        var rt = Camera.transform as RectTransform;
        rt.anchoredPosition = new Vector3(pos.x, pos.y, 0);
        // The marker is rotated by the negative camera yaw, so it turns with the view on the map.
        rt.localRotation = Quaternion.Euler(0, 0, -GameManager.CameraController.transform.localEulerAngles.y);
    }

    public void AddBuilding(Building b)
    {
        if (b is DecorationBuilding) { return; }
        // Zero densities mean Init has not run, and the division in MapVector would give
        // infinities.
        if (b.MainCollider == null || _xDensity == 0 || _yDensity == 0) { return; }

        var minX = b.MainCollider.bounds.min.x;
        var minY = b.MainCollider.bounds.min.z;
        var maxX = b.MainCollider.bounds.max.x;
        var maxY = b.MainCollider.bounds.max.z;

        Vector2 min = this.MapVector(minX, minY);
        Vector2 max = this.MapVector(maxX, maxY);

        // Color is picked by type, first match in this order; any type without a match is drawn
        // light grey.
        Color color = Color.white;

        if (b is GlasshouseBuilding)
        {
            color = new Color(0.6f, 0.3f, 0.215f);
        }
        else if (b is ProductionBuilding)
            color = new Color(0.6f, 0.09f, 0.089f);
        else if (b is AnimalsBuilding)
            color = new Color(0.16f, 0.6f, 0.1f);
        else if (b is StaffBuilding)
            color = new Color(0.9f, 0.9f, 0.9f);
        else if (b is GarageBuilding)
            color = new Color(0.06f, 0.14f, 0.6f);
        else if (b is WarehouseBuilding)
            color = new Color(0.95f, 0.9f, 0f);
        else
            color = new Color(0.9f, 0.9f, 0.9f);
        Draw(BuildingsLayer, min, max, color);
    }

    public void AddField(Field f)
    {
        // Fields and roads need at least one world unit per pixel; with finer densities nothing is
        // drawn.
        if (_xDensity < 1f || _yDensity < 1f) { return; }
        var minX = f.Bounds.min.x;
        var minY = f.Bounds.min.z;
        var maxX = f.Bounds.max.x;
        var maxY = f.Bounds.max.z;

        Vector2 min = this.MapVector(minX, minY);
        Vector2 max = this.MapVector(maxX, maxY);

        Draw(FieldsLayer, min, max);
    }

    public void AddRoads(Road r, Bounds b)
    {
        if (Mathf.Abs(_xDensity) < 1f || Mathf.Abs(_yDensity) < 1f) { return; }
        var minX = b.min.x;
        var minY = b.min.z;
        var maxX = b.max.x;
        var maxY = b.max.z;

        Vector2 min = this.MapVector(minX, minY);
        Vector2 max = this.MapVector(maxX, maxY);

        Draw(RoadsLayer, min, max);
    }

    private void ClearTexture(RawImage layer)
    {
        if (layer == null) { return; }
        var t = layer.texture as Texture2D;
        // Every pixel becomes transparent white; GetPixels32 needs the layer's texture to be a
        // readable Texture2D.
        var c = t.GetPixels32();
        var b = new Color32(255, 255, 255, 0);
        for (int i = 0; i < c.Length; i++)
        {
            c[i] = b;
        }
        t.SetPixels32(c);
        // Apply uploads the pixels and updates mipmaps, and it keeps the texture readable for
        // later SetPixel calls.
        t.Apply(true, false);
    }

    private Vector2 MapVector(float x, float y)
    {
        // Example: with _minX 100 and _xDensity 2, world x 200 maps to pixel 50.
        float addedX = (x - _minX) / _xDensity;
        float addedY = (y - _minY) / _yDensity;
        return new Vector2(addedX, addedY);
    }

    private void Draw(RawImage layer, Vector2 min, Vector2 max)
    {
        Draw(layer, min, max, Color.white);
    }

    private void Draw(RawImage layer, Vector2 min, Vector2 max, Color c)
    {
        if (layer == null) { return; }
        var t = layer.texture as Texture2D;
        // Runs from the truncated minimum up to max inclusive, so min 10.7 and max 12.2 paint
        // columns 10, 11 and 12; Apply runs once after all pixels are set.
        for (int x = (int)min.x; x <= max.x; x++)
        {
            for (int y = (int)min.y; y <= max.y; y++)
            {
                t.SetPixel(x, y, c);
            }
        }
        t.Apply(true, false);
    }

    public void ToggleMap()
    {
        Visible = !Visible;
        _animator.SetBool("IsVisible", Visible);
        if (Visible == true)
        {
            ScreenCamera.enabled = true;
        }
        else
        {
            // Hiding keeps the camera rendering for five more seconds before DisableCam turns it
            // off.
            StartCoroutine(DisableCam());
        }
    }

    IEnumerator DisableCam()
    {
        yield return new WaitForSeconds(5);
        ScreenCamera.enabled = false;
    }

    public void EnablePhotoMode()
    {
        // Toggles free camera. The canvas, menu photo mode and user field follow the new state,
        // and LateUpdate reverses them on cancel.
        GameManager.CameraController.FreeCamera = !GameManager.CameraController.FreeCamera;
        bool photo = GameManager.CameraController.FreeCamera;
        _canvas.enabled = !photo;
        var ui = GameManager.UIModelView;
        if (ui != null)
        {
            ui.Menu.PhotoMode(photo);
            ui.SetIsPhotoMode(photo);
        }
        TerrainGrid.Instance.UserField.SetActive(_canvas.enabled);
    }

    public void ShowMenu()
    {
        if (MenuWindow.Instance != null)
        {
            MenuWindow.Instance.Show();
        }
    }

    void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
    {
        var rt = transform as RectTransform;
        // This local x is used only by the early exit below: clicks with x under -60 are ignored.
        float x = (eventData.position.x - rt.position.x) / rt.lossyScale.x - rt.offsetMin.x - 160 / 2;
        float y = (eventData.position.y - rt.position.y) / rt.lossyScale.y - rt.offsetMin.y - 0;

        if (x < -60f) { return; }
        var screen = Input.mousePosition;
        // PointerHelper is moved to the mouse and rotated like the marker, so its anchored
        // position gives the clicked point in map pixels.
        PointerHelper.transform.position = screen;
        PointerHelper.rectTransform.localRotation = Quaternion.Euler(0, 0, -GameManager.CameraController.transform.localEulerAngles.y);
        screen = PointerHelper.rectTransform.anchoredPosition;
        x = screen.x;
        y = screen.y;
        // This reverses MapVector: pixel 50 with _xDensity 2 and _minX 100 gives world x 200. The
        // camera target height is fixed at 10.
        x = x * _xDensity + _minX;
        y = y * _yDensity + _minY;

        var v = new Vector3(x, 10f, y);
        GameManager.CameraController.MoveCamera(v);
    }
}
