/*
 * Returns the accent brush for a category; every listed category and the discard arm, which also
 * catches null, yield Theme.Accent.
 */
using System.Windows.Media;

namespace JalsaNex;

internal static class Accent
{
	public static Brush For(string category)
	{
		return category switch
		{
			"Windows" => Theme.Accent, 
			"Intel" => Theme.Accent, 
			"Производитель ПК" => Theme.Accent, 
			"Microsoft Office" => Theme.Accent, 
			_ => Theme.Accent, 
		};
	}
}
