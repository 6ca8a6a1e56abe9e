/*
 * Serializable data element that holds a table of string keys to string values.
 */
using System;
using System.Collections.Generic;

[Serializable()]
public class TextDataElement : DataElement
{
    public Dictionary<string, string> Strings;
}
