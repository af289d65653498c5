/*
 * An object that writes itself to a JSON-ready dictionary (reading back is each type's own).
 */
using System.Collections;

public interface iJSON
{
    IDictionary Serialize();
}
