/*
 * Stand-in for the Windows COM runtime (ole32.dll) and the OLE property frame (olepro32.dll).
 * CoCreateInstance and OleCreatePropertyFrame hand their work to the managed stand-in host
 * (stubs/ComHost.cs), which registers itself through SetStandInHost. CreateHolder wraps a managed
 * object's COM pointer in a small native object, so that a filter handed back through an out
 * argument reaches its caller as a real COM object (../shared/mono-com.md, item 6).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct Unknown Unknown;
typedef struct {
	int32_t (*QueryInterface)(Unknown *self, const GUID *iid, void **ppv);
	uint32_t (*AddRef)(Unknown *self);
	uint32_t (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *vtbl; };

typedef int32_t (*Factory)(const GUID *clsid, const GUID *iid, void **ppv);
typedef int32_t (*Frame)(void *owner, const uint16_t *caption, Unknown *object, uint32_t pages, const GUID *pageIds);

static Factory factory;
static Frame frame;

void SetStandInHost(Factory newFactory, Frame newFrame)
{
	factory = newFactory;
	frame = newFrame;
}

int32_t CoCreateInstance(const GUID *clsid, Unknown *outer, uint32_t context, const GUID *iid, void **ppv)
{
	*ppv = NULL;
	if(factory == NULL) return (int32_t)0x80040154;	/* REGDB_E_CLASSNOTREG */
	return factory(clsid, iid, ppv);
}

int32_t OleCreatePropertyFrame(void *owner, uint32_t x, uint32_t y, const uint16_t *caption, uint32_t objects,
	Unknown **unknowns, uint32_t pages, const GUID *pageIds, uint32_t lcid, uint32_t reserved, void *reserved2)
{
	if(frame == NULL || objects < 1) return (int32_t)0x80004005;	/* E_FAIL */
	return frame(owner, caption, unknowns[0], pages, pageIds);
}

/* Holder: answers IUnknown with itself, hands every other interface on to the managed object. */
typedef struct { const UnknownVtbl *vtbl; uint32_t refs; Unknown *inner; } Holder;

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

static uint32_t HolderAddRef(Unknown *self)
{
	return __sync_add_and_fetch(&((Holder *)self)->refs, 1);
}

static uint32_t HolderRelease(Unknown *self)
{
	Holder *holder = (Holder *)self;
	uint32_t refs = __sync_sub_and_fetch(&holder->refs, 1);
	if(refs == 0){
		holder->inner->vtbl->Release(holder->inner);
		free(holder);
	}
	return refs;
}

static int32_t HolderQueryInterface(Unknown *self, const GUID *iid, void **ppv)
{
	Holder *holder = (Holder *)self;
	if(memcmp(iid, &IID_IUnknown, sizeof(GUID)) == 0){
		HolderAddRef(self);
		*ppv = self;
		return 0;
	}
	return holder->inner->vtbl->QueryInterface(holder->inner, iid, ppv);
}

static const UnknownVtbl holderVtbl = { HolderQueryInterface, HolderAddRef, HolderRelease };

void *CreateHolder(Unknown *inner)
{
	Holder *holder = malloc(sizeof(Holder));
	holder->vtbl = &holderVtbl;
	holder->refs = 1;
	holder->inner = inner;
	inner->vtbl->AddRef(inner);
	return holder;
}
