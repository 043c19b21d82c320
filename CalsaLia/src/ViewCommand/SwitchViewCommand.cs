/*
 * Declares an empty internal class with no members and no interface.
 */
using CalsaLia.NavigationService;
using CalsaLia.ViewModel;

namespace CalsaLia.ViewCommand
{
	class SwitchViewCommand
	{
	}
}
