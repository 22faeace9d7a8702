/// <summary>
/// Wraps a license key, a seat quantity and an optional holder name, all set once in the
/// constructor and only read afterwards; Dispose does nothing because nothing here needs releasing.
/// </summary>
internal class ComponentLicense : System.ComponentModel.License {
	private string _key;
	private int _quantity;
	private string? _licensedTo;
	public ComponentLicense(string key, int quantity, string? licensedTo) {
		_key = key;
		_quantity = quantity;
		_licensedTo = licensedTo;
	}
	public override string LicenseKey {
		get { return _key;}
	}
	public string? HolderName {
		get { return _licensedTo;}
	}
	public int SeatQuantity {
		get { return _quantity;}
	}
	public override void Dispose() {}
}
