namespace Mono.Options
{
	// A delegate that encapsulates that action to be taken for a given option
	public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);
}
