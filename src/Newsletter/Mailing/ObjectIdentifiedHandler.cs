using CybeTix.Newsletter;

namespace Newsletter.Mailing
{

	/// handler for events that identify an object
	delegate void ObjectIdentifiedHandler(object sender, SPObjectIdentification spObjectIdentification);

}
