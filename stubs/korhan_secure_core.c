/*
 * A stand-in for the launcher's native core, which can't be had here. It exports only the two
 * entry points that the launcher calls, cdecl with UTF-8 strings, and leaves the JSON to cJSON.
 * k2_public_links reads the launcher config's JSON text and replies, in Native.Read's envelope,
 * with the config's top-level "links" array, or with the error CONFIG_INVALID where it holds
 * none. k2_free_string frees a reply. gcc builds it as korhan_secure_core.dll, the name that
 * NativeCore loads.
 */
#include <cjson/cJSON.h>

char *k2_public_links(const char *config)
{
    cJSON *root = cJSON_Parse(config);
    cJSON *links = cJSON_GetObjectItemCaseSensitive(root, "links");
    cJSON *reply = cJSON_CreateObject();
    if (cJSON_IsArray(links))
    {
        cJSON_AddTrueToObject(reply, "ok");
        cJSON_AddItemToObject(reply, "data", cJSON_DetachItemViaPointer(root, links));
    }
    else
    {
        cJSON_AddFalseToObject(reply, "ok");
        cJSON_AddStringToObject(reply, "error", "CONFIG_INVALID");
    }
    char *text = cJSON_PrintUnformatted(reply);
    cJSON_Delete(reply);
    cJSON_Delete(root);
    return text;
}

void k2_free_string(char *p)
{
    cJSON_free(p);
}
