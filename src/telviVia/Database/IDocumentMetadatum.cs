namespace telviVia.Database
{
	/// <summary>
	/// A document tagger, as made by an IDocumentMetadatumFactory
	/// </summary>
	public interface IDocumentMetadatum
	{
	}
}
