/*
 * Mutable record implementing IDTC with a group, a type, a code and a description. The
 * four-argument constructor sets all of them. The parameterless one leaves each enum at its zero
 * value and both strings null, for filling through the property setters.
 */
using System;
using Devices.Common.Interfaces;

public class DTCXml : IDTC
{
    private DTCGroups _group;
    private DTCTypes _type;
    private string _code;
    private string _description;

    public DTCXml(DTCGroups group, DTCTypes type, string code, string description)
    {
        this._group = group;
        this._type = type;
        this._code = code;
        this._description = description;
    }

    public DTCXml()
    {
    }

    public DTCGroups Group
    {
        get { return _group; }
        set { _group = value; }
    }
    
    public DTCTypes Type
    {
        get { return _type; }
        set { _type = value; }
    }

    public string Code
    {
        get { return _code; }
        set { _code = value; }
    }
    
    public string Description
    {
        get { return _description; }
        set { _description = value; }
    }
}
