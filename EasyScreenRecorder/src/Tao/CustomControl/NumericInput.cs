/*
 * Two input modes, Numbers (0) and Decimal (1); Numbers is the default.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Tao.CustomControl
{
	public enum NumericInput
	{
		Numbers,
		Decimal
	}
}
