namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Interface for RW lock capabilities (such as lock types which may be
	/// unlocked by passing off ownership to non-owner threads.)
	/// </summary>
	internal interface IUnlock
	{
		/// <summary>
		/// Does something necessary in order to pass an unlock to another thread.
		/// </summary>
		/// <param name="key">The key.</param>
		void Unlock(object key);
	}
}
