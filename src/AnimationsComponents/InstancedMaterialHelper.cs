/*
 * Keeps the textures and UV offset of one material slot in sync with the public fields. Each
 * texture is pushed only when its field differs from the value last applied. Because the cache
 * starts out null, a non-null texture is applied on the first valid frame. The offset is written
 * to all three texture properties on every frame.
 */
using UnityEngine;

public class InstancedMaterialHelper : MonoBehaviour {
	public int SharedMaterialIndex;
	public Vector2 TextureOffset;
	public Texture TextureAlbedo;
	public Texture TextureNormal;
	public Texture TextureSpecular;

	private MeshRenderer _meshRenderer;

	private Texture _textureAlbedo;
	private Texture _textureNormal;
	private Texture _textureSpecular;

	 void Start() {
		_meshRenderer = GetComponent<MeshRenderer>();
	}

	void Update() {
		// Skips the frame when there is no renderer or SharedMaterialIndex is outside
		// 0…materials.Length-1.
		if(_meshRenderer == null || _meshRenderer.materials.Length == 0 || SharedMaterialIndex < 0 || SharedMaterialIndex >= _meshRenderer.materials.Length) {
			return;
		}

		if (TextureAlbedo != _textureAlbedo) {
			_meshRenderer.materials[SharedMaterialIndex].SetTexture("_MainTex", TextureAlbedo);
			_textureAlbedo = TextureAlbedo;
		}
		
		if (TextureNormal != _textureNormal) {
			_meshRenderer.materials[SharedMaterialIndex].SetTexture("_BumpMap", TextureNormal);
			_textureNormal = TextureNormal;
		}
		
		if (TextureSpecular != _textureSpecular) {
			_meshRenderer.materials[SharedMaterialIndex].SetTexture("_SpecGlossMap", TextureSpecular);
			_textureSpecular = TextureSpecular;
		}

		_meshRenderer.materials[SharedMaterialIndex].SetTextureOffset("_MainTex", TextureOffset);
		_meshRenderer.materials[SharedMaterialIndex].SetTextureOffset("_BumpMap", TextureOffset);
		_meshRenderer.materials[SharedMaterialIndex].SetTextureOffset("_SpecGlossMap", TextureOffset);
	}
}
