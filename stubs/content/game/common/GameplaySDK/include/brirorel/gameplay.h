/* Stand-in for the native-gameplay-v1 header of the BRIROREL Gameplay SDK. */
#pragma once
#define BRIROREL_GAMEPLAY_API_VERSION 1
typedef struct brirorel_gameplay_host brirorel_gameplay_host;
int brirorel_gameplay_entry(brirorel_gameplay_host* host, int api_version);
