/*
 * Base for serializable records that save themselves through the shared DataManager.
 */
using System;

[Serializable()]
public abstract class DataElement
{
    public string ElementName;

    public virtual void Save()
    {
        DataManager.Instance.SaveElement(this);
    }
}
