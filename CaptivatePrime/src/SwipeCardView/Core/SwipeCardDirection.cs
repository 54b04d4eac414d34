using System;
namespace CaptivatePrime.SwipeCardView.Core
{
	/// <summary>
	/// Powers of two so directions combine, for example Right | Up is 5.
	/// </summary>
	[Flags]
	/// <summary>
	/// Direction swipe of <see cref="DraggingCardView{T}" />
	/// </summary>
	public enum SwipeCardDirection
	{
		None = 0,
		Right = 1,
		Left = 2,
		Up = 4,
		Down = 8,
	}
}
