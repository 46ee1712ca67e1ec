using System.Collections.Generic;

namespace telviVia.Database
{

	/// <summary>
	/// Factory for document taggers
	/// </summary>
	public interface IDocumentMetadatumFactory
	{
		/// <summary>
		/// Create a document tagger from a single value
		/// Multiple values should be specified by multiple Process
		/// calls rather than by CreateTagger
		/// </summary>
		/// <param name="aValue">The value</param>
		/// <returns>The IDocumentTagger instance</returns>
		IDocumentMetadatum Create(string aValue);

		/// <summary>
		/// Create a document tagger from an enumeration of values.
		/// The multiple values are upto the object to interpret in its
		/// but not necessarily own unique way.
		/// </summary>
		/// <param name="aValue">The enumeration of values.</param>
		/// <returns>The IDocumentTagger instance</returns>
		IDocumentMetadatum Create(IEnumerable<string> aValue);
	}

	/// <summary>
	/// Default document scanning handler
	/// </summary>
	public interface IDocumentScannerHandler
	{
		/// <summary>
		/// Create a document tagger for a scanned unique identifier.
		/// </summary>
		IDocumentMetadatumFactory CreateMetadatumFactory(string aUid);
	}

	/// <summary>
	/// Interface for individual document scanning and tagging implementations
	/// </summary>
	public interface IDocumentScanner
	{
		/// <summary>
		/// A unique identifier for this scanning and tagging implementation
		/// </summary>
		/// <value>The unique identifier.</value>
		string Uid { get; }

		/// <summary>
		/// A descriptive name of what this scanning and tagging implmentation does
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Version implementation information. For diagnostic use only, it plays
		/// no part in the library management.
		/// </summary>
		IDocumentVersion Version { get; }

		/// <summary>
		/// Open the document scanner to enumerate media items
		/// use the handler to create document taggers because the implementation
		/// of the scanner is unaware of how those documents will be tagged
		/// </summary>
		/// <param name="aHandler">Handler to create document tagging.</param>
		void Open(IDocumentScannerHandler aHandler);
	}

	/// <summary>
	/// A version number single instance.
	/// </summary>
	/// <remarks>The use is to compare versions to see if a file needs to be re-tagged
	/// or updated.</remarks>
	public interface IDocumentVersion
	{
		/// <summary>
		/// The major version number for database processing
		/// </summary>
		int Major { get; }
		/// <summary>
		/// The minor version number for database processing
		/// </summary>
		int Minor { get; }
		/// <summary>
		/// The build number used for diagnostics only and not for database processing
		/// </summary>
		int Build { get; }
	}

	/// <summary>
	/// A storage of document tagging tools
	/// </summary>
	public interface IDocumentStore
	{
		/// <summary>
		/// A unique document store identifier.
		/// </summary>
		string Uid { get; }

		/// <summary>
		/// A descriptive name of what the document store does
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Install a document scanner in the store.
		/// </summary>
		void Install(IDocumentScanner aScanner);

		/// <summary>
		/// Remove a document scanner from the store.
		/// </summary>
		void Remove(IDocumentScanner aScanner);
	}

	/// <summary>
	/// A document tag interface
	/// </summary>
	public interface IDocumentTag
	{
		/// <summary>
		/// A unique tag identifier
		/// </summary>
		string Uid { get; }

		/// <summary>
		/// A tag identifier
		/// </summary>
		string Realm { get; }
		
		/// <summary>
		/// The tag name.
		/// </summary>
		string Name { get; }
	}
}
