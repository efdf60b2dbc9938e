/*
 * Gives objects identity by id alone. Any two IdPrimaryObj instances, even of different
 * subclasses, are equal when their ids match, and ToString shows, for example, IdPrimaryObj[42].
 */
using System;

namespace Ixririo.Lib
{
[Serializable]
public class IdPrimaryObj
{
	public Int64 id;

	#region override

	override public String ToString()
	{
		return this.GetType().Name + "[" + id + "]";
	}

	override public int GetHashCode()
	{
		return id.GetHashCode();
	}

	override public bool Equals(Object obj)
	{
		if (!(obj is IdPrimaryObj))
			return false;

		return id.Equals(((IdPrimaryObj)obj).id);
	}

	#endregion override

}
}
