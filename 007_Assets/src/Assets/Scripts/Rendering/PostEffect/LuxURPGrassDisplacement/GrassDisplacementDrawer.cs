using UnityEngine;
using System;

namespace Lux_SRP_GrassDisplacement{
	//+++++++++++++++++++++++++++++++++++++++
	//CUSTOM PROPERTY ATTIRBUTES

	//LayerAttribute For grass layer
	#region +++ LayerAttribute +++
	/// <summary>
	///Makes a float or int field into a layer field
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = true)]
	public class LayerAttribute : PropertyAttribute {
		/// <summary>
		/// Takes no arguments, so the attribute marks the field without carrying any data.
		/// </summary>
		public LayerAttribute() { }
	}
	#endregion
}
