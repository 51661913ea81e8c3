/*
 * Delegate that takes a list item's name and value and returns an object.
 */
using System;

namespace Zalneza.Common.WebAppFramework
{
	public delegate Object ListItemValueFormatter(string ItemName, Object ItemValue);
}
