// Written for the port: an object under GameManager.UserObjectsRoot that saves itself
// (SavesManager.Save collects the models).
public interface ISavable
{
    SerializableModel GetModel();
}
