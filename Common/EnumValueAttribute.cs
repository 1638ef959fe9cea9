/*
 * Attribute with a read-only Rate set by its constructor and a separately settable Evalue number.
 */
using System;

[AttributeUsage(AttributeTargets.All)]
public class EnumValueAttribute : Attribute
{
	private double evalue;
	public readonly double Rate;


	public double Evalue
	{
		get { return evalue; }
		set { evalue = value; }
	}

	public EnumValueAttribute(double rate)
	{
		Rate = rate;
	}
}
